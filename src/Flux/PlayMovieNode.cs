/*
 * Plays and stops a MovieTexture on the Play and Stop commands. While it plays, the movie is drawn
 * over the whole screen in OnGUI, stretched to fill regardless of aspect ratio. A missing texture
 * is reported as a node error at init.
 */
namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Play movie", "Animation", 1.0f, 0.52f, 0.80f)]
    public class PlayMovieNode : Node {
	[InputCommandPort("Play", "OnPlay")]
        private CommandPort play;
	[InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;

        public UnityEngine.MovieTexture texture;

	protected override void _Init() {
	    if (texture == null) {
		NodeError("PlayMoveNode has no movie texture!");
	    }
	}

	private void OnPlay() {
	    texture.Play();
	}

	/// <summary>
	/// OnGUI can run several times per frame; the texture is redrawn on each pass while it plays.
	/// </summary>
	void OnGUI() {
	    if (texture.isPlaying) {
		UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), texture, UnityEngine.ScaleMode.StretchToFill);
	    }
	}

	private void OnStop() {
	    texture.Stop();	
	}
    }
} // namespace
