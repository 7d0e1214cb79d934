using System.Collections.Generic;
using EM.LandeVo;
using Xunit;

namespace Tests.LandeVo
{
    /// <summary>
    /// Drives the machine of StepRootState.xml: Root { Idle, Work { Inner, Skip (initial, transient) } }.
    /// </summary>
    public class StateMachineTests
    {
        private readonly StepRootState root = new StepRootState();
        private readonly List<string> paths = new List<string>();

        public StateMachineTests()
        {
            StepState.Log.Clear();
            root.StatePathChanged += (sender, e) => paths.Add($"{e.OldStatePath} > {e.NewStatePath}");
        }

        private void Run(StepCommand command)
        {
            root.InjectCommand(command);
            Assert.True(root.RunCycle());
        }

        [Fact]
        public void FirstCycleEntersInitialStateThenIdlesWithoutCommand()
        {
            Assert.True(root.RunCycle());
            Assert.Equal("Idle", root.CurrentInnerState.Name);
            Assert.False(root.RunCycle());

            Assert.Equal(new[] { "Entry:Idle:", "Do:Idle:None" }, StepState.Log);
            Assert.Equal(new[] { " > Root.Idle" }, paths);
        }

        [Fact]
        public void TransitionFromDoEntersInitialInnerStateAndChainsThroughTransientState()
        {
            root.RunCycle();
            root.InjectCommand(StepCommand.Go);
            root.InjectCommand(StepCommand.Go);
            Assert.True(root.RunCycle());

            Assert.Equal(new[] { "Entry:Idle:", "Do:Idle:Go", "Exit:Idle", "Entry:Work:", "Entry:Skip:", "Exit:Skip", "Entry:Inner:" }, StepState.Log);
            Assert.Equal(new[] { " > Root.Idle", "Root.Idle > Root.Work.Inner" }, paths);

            // The second command waits for the next cycle; the same objects are entered again.
            Assert.True(root.RunCycle());
            Run(StepCommand.Back);
            Run(StepCommand.Go);
            Assert.Equal("Root.Idle > Root.Work.Inner", paths[3]);
        }

        [Fact]
        public void CommandIsSeenByParentAndChildAndVariablesAreShared()
        {
            root.RunCycle();
            Run(StepCommand.Go);
            StepState.Log.Clear();

            Run(StepCommand.Share);
            Run(StepCommand.Back);

            Assert.Equal(new[] { "Do:Work:Share", "Do:Inner:Share", "Do:Work:Back", "Exit:Work", "Exit:Inner", "Entry:Idle:Inner" }, StepState.Log);
        }

        [Fact]
        public void ReturnedNameWithoutTransitionThrows()
        {
            root.RunCycle();
            Run(StepCommand.Go);

            root.InjectCommand(StepCommand.Bad);
            Assert.Throws<LandeVoMissingTransitionException>(() => root.RunCycle());
            Assert.Equal("Inner", root.CurrentInnerState.CurrentInnerState.Name);
        }
    }
}
