// Stand-in for the Unity engine's video player (UnityEngine.Video): it decodes nothing and only
// counts the clip's frames.
namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        public string        url;
        public bool          isLooping;
        public bool          playOnAwake;
        public RenderTexture targetTexture;
        public long          frame;

        /// <summary>
        /// The clip's length in frames, set by the host.
        /// </summary>
        public ulong frameCount;

        public bool isPlaying { get; private set; }

        public void Play()  { isPlaying = true; }
        public void Pause() { isPlaying = false; }

        void Update()
        {
            if (!isPlaying) return;
            // Past the last frame it starts over when looping, else it stops.
            if (frame + 1 < (long)frameCount) frame++;
            else if (isLooping) frame = 0;
            else isPlaying = false;
        }
    }
}
