using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Keeps the one open UIPanel (driving UIPanel.IsOpen) and a stack of the panels it covered,
	/// so that hiding the current panel can bring back the one beneath it.
	/// </summary>
	public class UIManager : MonoBehaviour
	{
		private static UIManager _instance;
		public static UIManager Instance { get { return _instance; } }

		public UIPanel currentPanel;

		private List<UIPanel> _stack = new List<UIPanel>();

		void Awake()
		{
			_instance = this;
		}

		/// <summary>
		/// The panel the scene sets as current opens with the scene.
		/// </summary>
		void Start()
		{
			if (currentPanel != null && !currentPanel.IsOpen)
				_Open(currentPanel);
		}

		void OnDestroy()
		{
			if (_instance == this)
				_instance = null;
		}

		/// <summary>
		/// Opens the panel over the current one, which goes on the stack.
		/// </summary>
		public void ShowPanel(UIPanel panel)
		{
			ShowPanelWithStack(panel, true);
		}

		/// <summary>
		/// Opens the panel; stackCurrent false starts a new stack with this panel as its root.
		/// </summary>
		public void ShowPanelWithStack(UIPanel panel, bool stackCurrent)
		{
			if (!stackCurrent)
				_stack.Clear();

			if (panel == null || panel == currentPanel)
				return;

			if (currentPanel != null)
			{
				currentPanel.IsOpen = false;
				if (stackCurrent)
					_stack.Add(currentPanel);
			}

			_Open(panel);
		}

		/// <summary>
		/// Closes the current panel. With showNext, its nextPanel opens, or else the panel beneath
		/// it on the stack.
		/// </summary>
		public void HideCurrentPanel(bool showNext)
		{
			UIPanel closed = currentPanel;
			currentPanel = null;

			if (closed != null)
				closed.IsOpen = false;

			if (!showNext)
				return;

			UIPanel next = closed != null ? closed.nextPanel : null;

			// Panels destroyed with their scene are skipped.
			while (next == null && _stack.Count > 0)
			{
				next = _stack[_stack.Count - 1];
				_stack.RemoveAt(_stack.Count - 1);
			}

			if (next != null)
				_Open(next);
		}

		void _Open(UIPanel panel)
		{
			_stack.Remove(panel);
			panel.gameObject.SetActive(true);
			currentPanel = panel;
			if (panel.hideCursor)
				Cursor.visible = false;
			panel.IsOpen = true;
		}
	}
}
