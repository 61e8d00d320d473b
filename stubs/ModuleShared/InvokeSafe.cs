// Stand-in for the panel's ModuleShared library, which the panel hands to the plug-in and which is
// not part of this project: the one extension the RCON clients call to raise their events.
namespace ModuleShared {
    using System;
    using ModuleShared.Utilities;

    public static class EventHandlerExtensions {
        /// <summary>
        /// Calls each subscriber in turn; one that throws is logged and stops neither the others
        /// nor the caller.
        /// </summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args) {
            if (handler == null) {
                return;
            }
            foreach (EventHandler<T> subscriber in handler.GetInvocationList()) {
                try {
                    subscriber(sender, args);
                } catch (Exception e) {
                    DefaultLogger.Warning($"An event handler failed: {e}");
                }
            }
        }
    }
}
