/*
 * Event data that carries one MainCommands value, set when the object is created.
 */
using Checkbox20.LandeVo;
using System;
namespace Checkbox20
{
    class CommandEventArgs: EventArgs
    {
        public MainCommands Command { get; set; }
        public CommandEventArgs(MainCommands command)
        {
            Command = command;
        }
    }
}
