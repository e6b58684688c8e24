// Stand-in for the Unity engine's player loop: the host calls RunFrame once a frame.
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// One frame: time and frame count advance, the frame's input takes effect, Start (once)
        /// and Update run on live enabled behaviours, each active camera renders, then OnGUI runs
        /// with a Layout and then a Repaint event.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Input.BeginFrame();

            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.isActiveAndEnabled && !b.Started))
            {
                behaviour.Started = true;
                behaviour.SendMessageToSelf("Start");
            }
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.isActiveAndEnabled))
            {
                behaviour.SendMessageToSelf("Update");
            }

            foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled))
            {
                cam.Render();
            }

            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current.type = type;
                foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b.isActiveAndEnabled))
                {
                    behaviour.SendMessageToSelf("OnGUI");
                }
            }
            GUI.EndRepaint();
        }
    }
}
