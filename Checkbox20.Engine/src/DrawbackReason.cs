/*
 * Named reasons a drawback may carry, with None meaning no reason.
 */
namespace Checkbox20.Engine {
    public enum DrawbackReason { None, DrawbackWithoutReachingTarget, DrawbackInjuredPerson, DrawbackAfterReachingTarget, DrawbackBecauseRequested }
}
