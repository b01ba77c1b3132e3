using System.Collections.Concurrent;

namespace PrilaRio.dnaFusion.Bosch
{
    public static class ControllerExtensions
    {
        /// <summary>
        /// Removes every controller; with stopCommunications, each one's communications stop first
        /// </summary>
        public static void Clear(this ConcurrentDictionary<int, BoschController> controllers, bool stopCommunications)
        {
            if (stopCommunications)
                foreach (var controller in controllers.Values)
                    controller.StopCommunications();

            controllers.Clear();
        }
    }
}
