/*
 * Plain exception carrying a message and an optional inner exception, adding no members of its
 * own.
 */
using System;

namespace CheckBox5_1_Workbench.Comm;

internal class Checkbox20CommException : Exception {
    public Checkbox20CommException(string message, Exception innerException = null) : base(message, innerException) {
    }
}
