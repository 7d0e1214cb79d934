/*
 * Declares the contract for running a state machine, feeding it key events and refreshing it.
 */
namespace Checkbox20.StateMachine
{
    internal interface IStateMachine
    {
        bool RunStateMachine(object arg1 = null, object arg2 = null);
        void SetKey(KeyboardEventArgs keyEvent);
        void Refresh();
    }
}
