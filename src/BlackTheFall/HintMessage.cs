using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// An on-screen hint with one version for keyboard and one for controller; while open it shows
	/// the version matching the game's current input mode.
	/// </summary>
	public class HintMessage : MonoBehaviour
	{
		public GameObject keyboardMessage;
		public GameObject controllerMessage;

		private bool _isOpen;

		public bool IsOpen
		{
			get { return _isOpen; }
			set
			{
				_isOpen = value;

				Animator animator = GetComponent<Animator>();
				if (animator != null)
					animator.SetBool("IsOpen", value);

				ChangeMode();
			}
		}

		/// <summary>
		/// Shows the version for the input mode; keyboard until a controller is detected.
		/// </summary>
		public void ChangeMode()
		{
			bool controller = GameManager.Instance != null && GameManager.Instance.InputMode == INPUT_TYPE.CONTROLLER;

			if (keyboardMessage != null)
				keyboardMessage.SetActive(_isOpen && !controller);
			if (controllerMessage != null)
				controllerMessage.SetActive(_isOpen && controller);
		}

		void Awake()
		{
			ChangeMode();
		}
	}
}
