/*
 * Lets a control be told which data types changed, together with an argument object.
 */
using System;

namespace CheckBox5_1_Workbench.Controls
{
    interface IDataUpdatedReceiver
    {
        void Update(Type[] updatedData, Object args);
    }
}
