using System;
using System.Collections.Generic;
using System.IO;

namespace EM.LandeVo
{
    /// <summary>
    /// A node of a hierarchical state machine. The root is created with new, its first RunCycle
    /// loads the definition file "&lt;root class name&gt;.xml" from the application directory and
    /// builds one object per node (see StateMachineDefinition). Every active state sees the same
    /// command in a cycle; variables are shared by the whole machine.
    /// </summary>
    public class State
    {
        /// <summary>
        /// What one machine shares: command queue, this cycle's command, root, work done in a cycle.
        /// </summary>
        internal class Machine
        {
            public readonly Queue<object> Commands = new Queue<object>();
            public object CurrentCommand;
            public State Root;
            public int Transitions;
            public string LastPath = "";
        }

        private Machine machine;
        internal State parent;
        internal readonly Dictionary<string, State> transitions = new Dictionary<string, State>();
        internal State initialState;
        private bool isLoaded;
        private bool isEntered;

        public string Name { get; internal set; }

        public State CurrentInnerState { get; private set; }

        protected internal object Args { get; internal set; }

        public event EventHandler<StatePathChangedEventArgs> StatePathChanged;

        internal Machine Context
        {
            get { return machine ??= new Machine { Root = this }; }
            set { machine = value; }
        }

        /// <summary>
        /// Set-up of the state; the base enters the initial inner state and returns null. A name
        /// returned here takes that transition at once (transient state), Do is not called.
        /// </summary>
        protected virtual string Entry()
        {
            if (initialState != null)
            {
                EnterInner(initialState);
            }
            return null;
        }

        /// <summary>
        /// Called every cycle on each active state; the base runs the active inner state and takes
        /// the transition it returns. Returns the name of this state's own transition, or null.
        /// </summary>
        protected virtual string Do()
        {
            State inner = CurrentInnerState;
            if (inner != null)
            {
                string transition = inner.Do();
                if (transition != null)
                {
                    TakeTransition(inner, transition);
                }
            }
            return null;
        }

        /// <summary>
        /// Leaves the active inner state.
        /// </summary>
        protected virtual void Exit()
        {
            State inner = CurrentInnerState;
            if (inner != null)
            {
                inner.Exit();
                CurrentInnerState = null;
            }
        }

        private void TakeTransition(State from, string transition)
        {
            State target = from.FindTransition(transition);
            from.Exit();
            EnterInner(target);
        }

        /// <summary>
        /// Makes target the active inner state and follows the transitions of transient states.
        /// </summary>
        private void EnterInner(State target)
        {
            while (target != null)
            {
                Context.Transitions++;
                CurrentInnerState = target;
                string transition = target.Entry();
                if (transition == null)
                {
                    return;
                }
                State next = target.FindTransition(transition);
                target.Exit();
                target = next;
            }
        }

        private State FindTransition(string transition)
        {
            if (!transitions.TryGetValue(transition, out State target))
            {
                throw new LandeVoMissingTransitionException($"State '{GetPath(this)}' has no transition '{transition}'");
            }
            return target;
        }

        private static string GetPath(State state)
        {
            string path = state.Name;
            for (State p = state.parent; p != null; p = p.parent)
            {
                path = p.Name + "." + path;
            }
            return path;
        }

        private string GetActivePath()
        {
            string path = Name;
            for (State s = CurrentInnerState; s != null; s = s.CurrentInnerState)
            {
                path += "." + s.Name;
            }
            return path;
        }

        /// <summary>
        /// Runs one cycle of the root: the first call loads the definition and enters the machine,
        /// later calls take at most one queued command and run Do down the active path. True while
        /// a command or a transition was processed.
        /// </summary>
        public bool RunCycle()
        {
            Machine context = Context;
            context.Transitions = 0;
            object command = null;
            try
            {
                if (!isLoaded)
                {
                    StateMachineDefinition.Load(this, Path.Combine(AppContext.BaseDirectory, GetType().Name + ".xml"));
                    isLoaded = true;
                }
                if (!isEntered)
                {
                    isEntered = true;
                    string transition = Entry();
                    if (transition != null)
                    {
                        FindTransition(transition);
                    }
                    return true;
                }

                lock (context.Commands)
                {
                    if (context.Commands.Count > 0)
                    {
                        command = context.Commands.Dequeue();
                    }
                }
                context.CurrentCommand = command;

                string ownTransition = Do();
                if (ownTransition != null)
                {
                    FindTransition(ownTransition);
                }
                return command != null || context.Transitions > 0;
            }
            finally
            {
                context.CurrentCommand = null;
                string path = GetActivePath();
                if (path != context.LastPath)
                {
                    string oldPath = context.LastPath;
                    context.LastPath = path;
                    StatePathChanged?.Invoke(this, new StatePathChangedEventArgs(oldPath, path));
                }
            }
        }

        /// <summary>
        /// Queues a command for the machine; callable from any thread.
        /// </summary>
        public void InjectCommand(object command)
        {
            Queue<object> commands = Context.Commands;
            lock (commands)
            {
                commands.Enqueue(command);
            }
        }

        protected void EmptyCommandsQueue()
        {
            Queue<object> commands = Context.Commands;
            lock (commands)
            {
                commands.Clear();
            }
        }

        /// <summary>
        /// The command of this cycle, default(T) when there is none or it is of another type.
        /// </summary>
        protected T GetCommand<T>()
        {
            return Context.CurrentCommand is T command ? command : default(T);
        }

        protected void InjectVar(string key, object value)
        {
            lock (VarsDictionary.Instance)
            {
                VarsDictionary.Instance[key] = value;
            }
        }

        protected T GetVar<T>(string key)
        {
            lock (VarsDictionary.Instance)
            {
                return VarsDictionary.Instance.TryGetValue(key, out object value) && value is T t ? t : default(T);
            }
        }

        protected bool ExistsVar(string key)
        {
            lock (VarsDictionary.Instance)
            {
                return VarsDictionary.Instance.ContainsKey(key);
            }
        }

        protected void DestroyVar(string key)
        {
            lock (VarsDictionary.Instance)
            {
                VarsDictionary.Instance.Remove(key);
            }
        }
    }
}
