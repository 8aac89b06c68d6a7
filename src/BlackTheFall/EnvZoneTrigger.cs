/*
 * Trigger volume that switches the environment settings while the tagged environment agent is
 * inside it. Awake moves the object to the zone-trigger layer and registers its collider with the
 * scene's SceneManager. Entering calls ChangeEnv with true and transitionDuration; leaving calls
 * ChangeEnv with false and the exit duration.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class EnvZoneTrigger : MonoBehaviour
	{
		#region Members
	    public EnvSettings settings;
	    public float transitionDuration = 2.0f;
		/// <summary>
		/// Any negative value, such as the default -1, makes OnTriggerExit reuse
		/// transitionDuration; zero or more is used as the exit duration.
		/// </summary>
		public float transitionOutDuration = -1.0f;
		#endregion // Members

		#region Unity methods
		private void Awake()
		{
			gameObject.layer = Utils.c_layer_ZoneTrigger;

			SceneManager curScene = GameManager.Instance.GetScene(gameObject.scene);
			if(curScene)
			{
				Collider thisCollider = GetComponent<Collider>();
				if(thisCollider)
				{
					curScene.RegisterEnvCollider(thisCollider);

					// The collider is switched on only when a checkpoint exists; otherwise its
					// enabled state is left as authored.
					if(GameManager.Instance.CurrentCheckpoint)
					{
						thisCollider.enabled = true;
					}
				}
			}
		}

		void OnTriggerEnter(Collider other)
	    {
	        if(other.CompareTag(EnvManager.Instance.EnvAgentTag))
	        {
	            EnvManager.Instance.ChangeEnv(settings, true, transitionDuration);
	        }
	    }

	    void OnTriggerExit(Collider other)
	    {
	        if(other.CompareTag(EnvManager.Instance.EnvAgentTag))
	        {
	            if(transitionOutDuration < 0.0f)
	            {
	                EnvManager.Instance.ChangeEnv(settings, false, transitionDuration);
	            }
	            else
	            {
	                EnvManager.Instance.ChangeEnv(settings, false, transitionOutDuration);
	            }
	        }
	    }
		#endregion // Unity methods	
	}
}
