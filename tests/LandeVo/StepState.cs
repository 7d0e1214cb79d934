using System.Collections.Generic;
using EM.LandeVo;

namespace Tests.LandeVo
{
    public enum StepCommand { None, Go, Back, Share, Bad }

    /// <summary>
    /// Args of a StepState: the command that makes Do return transition, and a transition that
    /// Entry returns at once.
    /// </summary>
    internal class StepArgs
    {
        public StepArgs(StepCommand on, string transition = null)
        {
            On = on;
            Transition = transition;
        }

        public StepCommand On { get; }
        public string Transition { get; }
        public string EntryTransition { get; set; }
    }

    /// <summary>
    /// Test state that writes each call to Log and acts as its StepArgs say; Share writes the
    /// state's name into the machine variable "landevo.test".
    /// </summary>
    internal class StepState : State
    {
        public static readonly List<string> Log = new List<string>();

        protected override string Entry()
        {
            Log.Add($"Entry:{Name}:{GetVar<string>("landevo.test")}");
            StepArgs args = (StepArgs)Args;
            if (args.EntryTransition != null)
            {
                return args.EntryTransition;
            }
            return base.Entry();
        }

        protected override string Do()
        {
            StepCommand command = GetCommand<StepCommand>();
            Log.Add($"Do:{Name}:{command}");
            if (command == StepCommand.Share)
            {
                InjectVar(key: "landevo.test", value: Name);
            }
            if (command == ((StepArgs)Args).On)
            {
                return ((StepArgs)Args).Transition;
            }
            return base.Do();
        }

        protected override void Exit()
        {
            Log.Add($"Exit:{Name}");
            base.Exit();
        }
    }

    internal class StepRootState : State
    {
    }
}
