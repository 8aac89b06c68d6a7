/*
 * Runs an in-game bug reporting overlay: F7 pauses the game and shows a toolbar where the player
 * annotates the screen with text boxes or freehand strokes. Pressing Finished captures a
 * screenshot and opens a report form. Update and ToggleActivate switch the overlay on and off, and
 * every switch clears the drawings and annotations. OnGUI handles input and drawing for whichever
 * stage is current, keyed on _takingScreenShot and isemailing. TakeScreenshot links the stages: it
 * saves the image, resets the form and copies the annotation texts into the body. CreateIssue
 * turns the completed form, hardware details and screenshot path into a tracker issue, then closes
 * the overlay.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Random = UnityEngine.Random;

namespace BlackTheFall {
	public class BugReporter : MonoBehaviour {
		/// <summary>
		/// Names shown in the category grid; the chosen index becomes the issue component, so with
		/// no entries category stays -1 and the submit buttons never appear.
		/// </summary>
		public string[] categories;
		private bool isemailing = false;
		private string from = "reports@studio.example";
		private string password = "<SMTP_PASSWORD>";
		private string smtp = "smtp1.servage.net";
		private string to = "reports.handler@studio.example";

		private string email = "";
		private string body = "";
		private string description = "";
		private string filepath = "";
		/// <summary>
		/// -1 means no category is chosen yet; the submit buttons stay hidden until the grid sets a
		/// real index.
		/// </summary>
		private int category = -1;
		private IssueSeverity severity;

		//Drawing
		private bool _active = false;
		private bool _draw = false;
		private bool _takingScreenShot = false;
		/// <summary>
		/// Holds the points of every stroke back to back; each Int2 in _strokes gives the first and
		/// last index (inclusive) of one stroke here, e.g. x=10, y=14 covers five points.
		/// </summary>
		private List<Vector2> _points = new List<Vector2>(200);
		private List<Int2> _strokes = new List<Int2>(20);
		private Vector2 _lastMousePos = Vector2.zero;
		/// <summary>
		/// Either the last entry in _strokes or null; Backspace undo relies on its points sitting
		/// at the end of _points.
		/// </summary>
		private Int2 _currentStroke;
		
		//Adnotation
		private class Adnotation 
		{
			public Rect rect;
			public string text;
		}
		/// <summary>
		/// The annotation being edited or dragged; OnGUI draws it as a TextArea instead of a label.
		/// </summary>
		private Adnotation _currentAdnotation;	
		/// <summary>
		/// Set by a mouse press on empty space; the next mouse release creates the annotation at
		/// the last cursor position.
		/// </summary>
		private bool _defineAdnotation = false;
		private Vector2[] _adnotationCorners = new Vector2[2];
		private List<Adnotation> _adnotations = new List<Adnotation>();
		/// <summary>
		/// Offset from the cursor to the grabbed annotation's corner, so dragging keeps the point
		/// where it was grabbed.
		/// </summary>
		private Vector2 _mouseOffset;
		/// <summary>
		/// Requests keyboard focus for a newly created text area on the next OnGUI pass, then is
		/// cleared.
		/// </summary>
		private bool _focus = false;

		//Mode - enum{ drawing = 1 | adnotation = 0 }
		private int _mode = 0;

		//Severity
		private List<string> severityNames;
		/// <summary>
		/// Indexed by severity minus one, which equals the severity toolbar index.
		/// </summary>
		private string[] _severityToPriorityMap = { "Low", "Medium", "High", "Highest" };
		
		//GUI
		private GUIStyle _categStyle;
		private GUIStyle _severityStyle;
		private Texture2D _background;

		//misc
		private bool _waitForToggle = false;

		//Singleton
		private static BugReporter _instance = null;
		public static BugReporter Instance { get { return _instance; } }

		/// <summary>
		/// Keeps the first instance across scene loads; any later copy destroys its own GameObject
		/// and returns before any setup runs.
		/// </summary>
		void Awake()
		{
			if(_instance == null)
			{
				_instance = this;
				DontDestroyOnLoad(gameObject);
			}
			else
			{
				if(_instance != this)
				{
					Destroy (gameObject);
					return;
				}
			}

			severityNames = new List<string>();
			string[] names = Enum.GetNames(typeof(IssueSeverity));

			// Starts at 1 so the enum's first name is left out of the severity toolbar; toolbar
			// index i then maps to enum value i+1 in OnGUI.
			for(int i = 1; i < names.Length; i++)
			{
				severityNames.Add(names[i]);
			}

			// A 1x1 green texture used as the background of the selected button in both the
			// category and severity grids.
			_background = new Texture2D(1, 1);
			_background.SetPixel(0, 0, Color.green);
			_waitForToggle = false;
		}

		void Update()
		{
			//Do not process input if waiting
			if(_waitForToggle)
			{
				return;
			}

			//Activate
			if(!_active && Input.GetKeyUp(KeyCode.F7))
			{
				// F7 only opens the overlay here; closing goes through Escape below or the key
				// handling inside OnGUI.
				ToggleActivate();
			}

			//Escape
			if ( Input.GetKeyDown(KeyCode.Escape) && _active ) 
			{
				ToggleActivate();
			}
		}

		private void ToggleActivate()
		{
			// Every toggle, on or off, discards strokes and annotations, so each session starts
			// blank, and the time scale of 0 freezes the game while the overlay is open.
			_active = !_active;

			//Clear
			_strokes.Clear();
			_points.Clear();
			_adnotations.Clear();
			_currentAdnotation = null;

			//Pause/Resume
			Time.timeScale = _active ? 0 : 1;

			//Cursor toggle
			Cursor.visible = _active;

			// Opening always starts at the annotation toolbar rather than at the form.
			if(_active)
			{
				isemailing = false;
				_takingScreenShot = false;
			}

			// While _waitForToggle is set, Update ignores keys, so a single key press cannot
			// toggle twice.
			StartCoroutine(_WaitForToggle());
		}

		/// <summary>
		/// Waits between toggling activation states.
		/// </summary>
		/// <remarks>
		/// For some silly reason, pressing F7 to activate
		/// will continue in the while loop if we're even
		/// pressing the button for at most two updates.
		/// So just do this to negate now that
		/// </remarks>
		/// <returns>The toggle.</returns>
		private IEnumerator _WaitForToggle()
		{
			_waitForToggle = true;
			yield return new WaitForSeconds(0.2f);
			_waitForToggle = false;
		}

		/// <summary>
		/// Resets the form for a new report but prefills the reporter email that OnGUI saved under
		/// the same PlayerPrefs key.
		/// </summary>
		private void Clear() {
			email = PlayerPrefs.GetString("BlackTheFall.BugReport.Reporter");
			category = -1;
			severity = IssueSeverity.UNKNOWN;
			description = "";
			body = "";
		}

		/// <summary>
		/// Entering the form always clears it first, so anything added to body must come after this
		/// call.
		/// </summary>
		private void SetEmailing( bool dir ) { 
			isemailing = dir;
			if ( isemailing )
				Clear();
		}

		/// <summary>
		/// An annotation closed with no text is deleted, so empty boxes never reach the report.
		/// </summary>
		private void CloseCurrentAdnotation()
		{
			if(_currentAdnotation == null)
				return;
			if(_currentAdnotation.text == "")
				_adnotations.Remove(_currentAdnotation);
				
			_currentAdnotation = null;
		}

		void OnGUI() {
			if ( !_active ) 
				return;

			// Styles are built lazily here because GUI.skin can only be read inside OnGUI.
			if(_categStyle == null)
			{
				_categStyle = new GUIStyle(GUI.skin.button);
				_categStyle.onNormal.textColor = Color.black;
				_categStyle.onNormal.background = _background;
				_categStyle.onHover.background = _background;
			}

			if(_severityStyle == null)
			{
				_severityStyle = new GUIStyle(GUI.skin.button);
				_severityStyle.onNormal.textColor = Color.black;
				_severityStyle.onNormal.background = _background;
				_severityStyle.onHover.background = _background;
			}

			// The toolbar and the annotation and drawing input run only until Finished is pressed;
			// after that, only the form or overlay drawing below runs.
			if(!_takingScreenShot)
			{

				//Mode
				GUILayout.BeginHorizontal();
					GUILayout.Space (10);
					
					GUI.color = Color.yellow;
					string[] names = {"Adnotate", "Draw"};

					// Returns the index the user clicks: 0 annotates, 1 draws.
					int mode = GUILayout.SelectionGrid(_mode, names, 2);

					//we changed drawing modes, so close the current adnotation
					if(mode != _mode)
					{
						CloseCurrentAdnotation();
					}

					_mode = mode;

					GUI.color = Color.white;

					GUILayout.Space(30);

					//Taking screenshot - finished
					GUI.color = Color.green;
					if(GUILayout.Button("Finished"))
					{
						// Hides the toolbar and stops annotation and drawing input for the rest of
						// this session.
						_takingScreenShot = true;
						//close the opened adnotation
						CloseCurrentAdnotation();
						StopAllCoroutines();
						StartCoroutine(TakeScreenshot());
					}

					//Taking screenshot - cancel
					GUI.color = Color.red;
					if(GUILayout.Button("Cancel"))
					{
						ToggleActivate();
					}

					GUI.color = Color.white;
				GUILayout.EndHorizontal();


				//for MODE = 1
				if(_mode == 1)
				{
					//Ad-hoc way of undoing drawings
					if (Event.current.isKey && Event.current.type == EventType.KeyDown) 
					{
						// Escape or F7 closes the overlay; Use() consumes the event so later
						// controls in this pass do not react to it.
						if (Event.current.keyCode == KeyCode.Escape
						    || Event.current.keyCode == KeyCode.F7) 
						{
							ToggleActivate();
							Event.current.Use();
						}
					}

					// Backspace undoes the latest stroke: it removes the stroke's y-x+1 points
					// from the end of _points (x=10, y=14 removes 5), then drops the stroke from
					// _strokes.
					if(Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Backspace && _currentStroke != null)
					{
						//Delete all the nodes of the current stroke
						_points.RemoveRange(_currentStroke.x, (_currentStroke.y - _currentStroke.x) + 1);
						//Remove the end node for the current stroke (including it)
						_strokes.RemoveAt(_strokes.Count - 1);
						//And update the current stroke now to the last element in the list, if possible
						if(_strokes.Count >= 1) 
						{
							// Makes the previous stroke current so repeated Backspace keeps
							// unwinding.
							_currentStroke = _strokes[_strokes.Count - 1];
						}
						else
						{
							_currentStroke = null;
						}
					}

					if(Event.current.isMouse)
					{
						switch(Event.current.type)
						{
							case EventType.MouseDown:
								// A new stroke starts as a single point at the current end of
								// _points, with x = y = the count before the add.
								_currentStroke = new Int2();
								_currentStroke.x = _currentStroke.y = _points.Count;
								_strokes.Add(_currentStroke);

								_points.Add(Event.current.mousePosition);
								_lastMousePos = Event.current.mousePosition;
								_draw = true;
								break;

							case EventType.MouseDrag:
								// Records a point only when the cursor has moved more than 3
								// pixels (squared distance over 9); a move of (2,2) gives 8 and is
								// skipped, which thins the line.
								if(Vector2.SqrMagnitude(Event.current.mousePosition - _lastMousePos) > 3.0f * 3.0f) 
								{
									_points.Add(Event.current.mousePosition);
									_lastMousePos = Event.current.mousePosition;

									// Extends the stroke's inclusive end index to the point just
									// added.
									_currentStroke.y++;
								}
								break;

							case EventType.MouseUp:
								_draw = false;
								break;
						}
					}
				}
				if(_mode == 0)//MODE 0 - Adnotation
				{
					//Ad-hoc way of undoing drawings
					if (Event.current.isKey && Event.current.type == EventType.KeyDown) 
					{
						if (Event.current.keyCode == KeyCode.Escape
						    || Event.current.keyCode == KeyCode.F7) 
						{
							ToggleActivate();
							Event.current.Use();
						}
					}

					if(Event.current.isMouse)
					{
						switch(Event.current.type)
						{
							case EventType.MouseDown:
								_lastMousePos = Event.current.mousePosition;
								// A new press first closes the open annotation, dropping it if it
								// is still empty.
								CloseCurrentAdnotation();

								//See if user clicks in any adnotation
								foreach(Adnotation adnotation in _adnotations)
								{
									// The first annotation under the cursor is picked for
									// dragging.
									if(adnotation.rect.Contains(_lastMousePos))	
									{
										_currentAdnotation = adnotation;
										_mouseOffset = new Vector2(_currentAdnotation.rect.x - _lastMousePos.x, 
											_currentAdnotation.rect.y - _lastMousePos.y);
										break;
									}
								}

								//Enable new adnotation
								if(_currentAdnotation == null) 
								{
									// A click on empty space arms a new annotation instead.
									_defineAdnotation = true;
								}
								break;
							case EventType.MouseDrag:
								if(_currentAdnotation == null)
								{
									// Tracks the cursor so the new annotation lands where the
									// button is released.
									_lastMousePos = Event.current.mousePosition;
								}
								else 
								{
									// Moves the picked annotation while keeping the grab offset.
									_currentAdnotation.rect.x = Event.current.mousePosition.x + _mouseOffset.x;
									_currentAdnotation.rect.y = Event.current.mousePosition.y + _mouseOffset.y;
								}
								break;
							case EventType.MouseUp:
								// Only a press on empty space creates a box on release: 20x20 at
								// the last cursor position, with empty text and focus set for
								// typing.
								if(_defineAdnotation)
								{
									_defineAdnotation = false;
									_currentAdnotation = new Adnotation();
									_currentAdnotation.rect = new Rect(_lastMousePos.x, _lastMousePos.y, 20.0f, 20.0f);
									_currentAdnotation.text = "";
									_adnotations.Add(_currentAdnotation);
									_focus = true;
								}
								break;
						}
					}

					//Define the adnotation border
					if(_defineAdnotation)
					{
						// While the button is held, shows a 20-pixel vertical marker below the
						// pending annotation point.
						_adnotationCorners[0].x = _lastMousePos.x;
						_adnotationCorners[0].y = _lastMousePos.y + 20.0f;
						GUIUtils.DrawLine(_lastMousePos, _adnotationCorners[0], Color.yellow, 2.0f);
					}

					//Display the current edit Adnotation
					if(_currentAdnotation != null)
					{
						//Define the font of the text area
						GUI.color = Color.yellow;
						GUIStyle textStyle = new GUIStyle(GUI.skin.textArea);
						textStyle.fontSize = 16;
						textStyle.fontStyle = FontStyle.Normal;


						//This is a silly bugfix.
						//the TextArea does not know how to calculate
						//the size of the text accurate at the beginning
						//wrong size = wrong size of the TextArea.
						//so the callculate it ourselves.
						Vector2 textSize = textStyle.CalcSize(new GUIContent(_currentAdnotation.text));
						float height = textStyle.CalcHeight(new GUIContent(_currentAdnotation.text), textSize.x);

						//Display it with a bit more padding and round the heigh as well;
						Rect adnotationRect = new Rect(_currentAdnotation.rect.x, _currentAdnotation.rect.y,
						                               textSize.x + 10.0f, height + 2.0f);
						
						//NOTE: higher resolutions require higher fontsize !
						//also keep in mind the prefered screen shot size !
						GUI.SetNextControlName("CurrentAdnotation");
						// The stored rect is resized on every pass to fit the text plus 10 px of
						// width and 2 px of height, so the label drawn later matches the editor's
						// size.
						_currentAdnotation.rect = adnotationRect;
						_currentAdnotation.text = GUI.TextArea(adnotationRect, _currentAdnotation.text, textStyle);

						//Focus the TextArea for editing
						if(_focus) {
							// Focus is requested only on the first pass after creation, as flagged
							// by _focus.
							GUI.FocusControl("CurrentAdnotation");
							_focus = false;
						}
						GUI.color = Color.white;
					}
				}
			}

			// --Emailing
			if ( isemailing ) 
			{
				//Undo email
				if (Event.current.isKey && Event.current.type == EventType.KeyDown) 
				{
					// Escape or F7 also cancels the form, closing the overlay without filing
					// anything.
					if (Event.current.keyCode == KeyCode.Escape
					    || Event.current.keyCode == KeyCode.F7) 
					{
						ToggleActivate();
						Event.current.Use();
					}
				}

				Color grayWhite = new Color(.5f, 1, 1,1 );
				GUI.color = grayWhite;
				GUILayout.BeginArea( new Rect( 100, 100, 500, 700 ) );

				GUILayout.Label( "Your email: ", null);		
				email = GUILayout.TextField(email, GUILayout.Width(150));
				// A non-empty email is written to PlayerPrefs on every GUI pass, so Clear prefills
				// it for the next report.
				if(email != "") {
					PlayerPrefs.SetString("BlackTheFall.BugReport.Reporter", email);
					PlayerPrefs.Save();
				}
				
				GUI.color = grayWhite;
				GUILayout.Label("Category: ", null);

				// A red tint flags a required field that is still missing; the submit buttons
				// below appear only once all four fields are set.
				if(category == -1) {
					GUI.color = Color.red;
				}

				//how many columns for rendering
				int cols = 5;
				// Lays out the categories five per row; an index of -1 leaves nothing selected.
				category = GUILayout.SelectionGrid(category, categories, cols, _categStyle);

				GUI.color = grayWhite;
				GUILayout.Label("Severity: ", null);
				if((int)severity == 0) {
					GUI.color = Color.red;
				}

				// Toolbar indices are the severity minus one, so severity value 0 shows as index
				// -1 (nothing selected), and clicking index 1 stores severity 2.
				severity = (IssueSeverity)(GUILayout.Toolbar((int)severity - 1, severityNames.ToArray(), _severityStyle) + 1);
				
				if(description == "") {
					GUI.color = Color.red;
				}
				GUILayout.Label("Summary: ");
				description = GUILayout.TextArea(description, GUILayout.Height(40));

				if(body == "") {
					GUI.color = Color.red;
				}
				else {
					GUI.color = grayWhite;
				}
				GUILayout.Label("Description: ", null);
				body = GUILayout.TextArea( body, GUILayout.Height(250) );

				GUI.color = grayWhite;
				GUILayout.BeginHorizontal();
				// Both buttons are drawn only when the form is complete, which gives CreateIssue a
				// valid category index and a chosen severity.
				if(category != -1 && severity != IssueSeverity.UNKNOWN && description != "" 
				   && body != "" && GUILayout.Button("BUG Report", GUILayout.Width(150))) 
				{
					CreateIssue();
				}

				GUILayout.Space(200);

				GUI.color = Color.green;
				if(category != -1 && severity != IssueSeverity.UNKNOWN && description != "" 
				   && body != "" && GUILayout.Button("Create TASK", GUILayout.Width(150))) 
				{
					// Files the same issue, but typed as a task instead of a bug.
					CreateIssue(false);
				}
				GUILayout.EndHorizontal();
				GUILayout.EndArea();

				GUI.color = Color.white;
			}
			else {
				// Outside the form, saved annotations are drawn as plain labels, except the one
				// being edited, which is already drawn as a text area above.
				GUI.color = Color.yellow;
				GUIStyle displayStyle = new GUIStyle(GUI.skin.label);
				displayStyle.fontSize = 16;
				displayStyle.fontStyle = FontStyle.Normal;
				//Display ALL adnotations
				foreach(Adnotation adnotation in _adnotations)
				{
					GUI.color = Color.yellow;
					if(adnotation != _currentAdnotation) {
						GUI.Label(adnotation.rect, adnotation.text, displayStyle); 
					}
				}
				GUI.color = Color.white;

				//Display drawings
				foreach(Int2 stroke in _strokes)
				{
					// Joins each point of the stroke (x..y) to the next; a stroke with one point
					// draws nothing.
					for(int i = stroke.x, s = stroke.y; i < s; i++)
					{
						GUIUtils.DrawLine(_points[i], _points[i + 1], Color.red, 4.0f);
					}
				}
			}
		}

		/// <summary>
		/// The summary is the room name in brackets followed by the summary text, e.g. room Attic
		/// and "door stuck" give "[Attic] door stuck"; the description joins the reporter email,
		/// the body and the hardware info.
		/// </summary>
		private void CreateIssue(bool bug = true)
		{
			Jira jira = new Jira();
			// The tracker URL can be overridden through PlayerPrefs; the fallback applies when the
			// key is unset.
			jira.Url = PlayerPrefs.GetString("BlackTheFall.BugReport.Tracker", "https://bugtracker.example/");
			jira.UserName = "<JIRA_USER>";
			jira.Password = "<JIRA_PASSWORD>";
			jira.ProjectKey = "BTFDEV";
			string roomName = GameManager.Instance.CurrentCheckpoint.sceneManager.RoomName;
			jira.Summary = "[" + roomName + "] " + description;
			string desc = String.Format(" -- REPORTER: {0}" +  "\n\n" +
                                        "\n -- ISSUE:\n{1}" + "\n\n" +
                                        "\n -- HARDWARE CONFIGURATION:\n{2}",
			                            email ,body, GetHardwareInfo());
			jira.Description = desc;
			jira.IssueType = bug? "Bug" : "Task";
			jira.Estimate = "1h";
			// Both indexes are valid here because of the button condition in OnGUI; toolbar index
			// 1 gives severity 2, which maps to priority Medium.
			jira.Component = categories[category];
			jira.Priority = _severityToPriorityMap[((int)severity - 1)];
			jira.EpicKey = bug? "BTFDEV-48" : "";

			// Attaches the screenshot path that TakeScreenshot stored.
			jira.filePaths = new List<string>(){ filepath };

			jira.AddJiraIssue();
	
			// Closing afterwards resets strokes, annotations, the time scale and the cursor.
			ToggleActivate();
		}
		
		/// <summary>
		/// Sends the report as an HTML mail over SMTP on port 587 with SSL, embedding the
		/// screenshot inline by content id and attaching it as well, then closes the overlay.
		/// </summary>
		private void SendEmail() {
			MailMessage mail = new MailMessage(); 
			LinkedResource img = new LinkedResource(filepath);
			img.ContentId = Guid.NewGuid().ToString(); 
			Attachment attachment = new Attachment(filepath);
			attachment.ContentDisposition.Inline = true;
			string roomName = GameManager.Instance.CurrentCheckpoint.sceneManager.RoomName;
			
			mail.From = new MailAddress(from); 
			mail.To.Add(to);

			mail.Subject = "[" + categories[category] + "] " + "[" + roomName + "] " +
				"[" + severity + "] " + description;

			// Body newlines become <br/> because the mail is HTML; the img tag points at the
			// linked resource's content id, which fills {0}.
			mail.Body = String.Format("Report by: " + email + "<br/>" 
			                          + "<br/>Bug report:<br/>" + body.Replace("\n", "<br/>")
			                          + "<br/>" + "<br/>" + "<hr>" + GetHardwareInfo()
			                          + "<br/>" + "<hr>"
			                          + "<img src=\"cid:{0}\" />", img.ContentId);    
			mail.IsBodyHtml = true; 
			mail.Attachments.Add(attachment); 

			SmtpClient smtpServer = new SmtpClient(smtp); 
			smtpServer.Port = 587; 
			smtpServer.EnableSsl = true;
			smtpServer.Credentials = new NetworkCredential(from, password);
			// Accepts the server certificate only when validation reports no SSL errors; this
			// callback applies to the whole process, not just this client.
			ServicePointManager.ServerCertificateValidationCallback =
				delegate(object obj, X509Certificate cert, X509Chain chain, SslPolicyErrors sslerrors) { return sslerrors == SslPolicyErrors.None; }; 

			smtpServer.Send(mail);
			ToggleActivate();
		}

		/// <summary>
		/// Returns one "Name: value" line per property, joined by newlines, with memory rounded up
		/// to whole GB and the shader level given as a model name.
		/// </summary>
		private string GetHardwareInfo()
		{
			return  "Graphics Device Name: " + SystemInfo.graphicsDeviceName +
					"\nGraphics Device Type: " + SystemInfo.graphicsDeviceType.ToString() + 
					"\nGraphics Device Version: " + SystemInfo.graphicsDeviceVersion +
					"\nGraphics Memory Size: " + MBtoGB(SystemInfo.graphicsMemorySize) + 
					"\nGraphics Shader Level: " + ShaderLevel(SystemInfo.graphicsShaderLevel) + 
					"\nMaximum Texture Size: " + SystemInfo.maxTextureSize.ToString() + 
					"\nOperating System: " + SystemInfo.operatingSystem +
					"\nProcessor Type: " + SystemInfo.processorType + 
					"\nProcessor Count: " + SystemInfo.processorCount.ToString() +
					"\nProcessor Frequency: " + SystemInfo.processorFrequency.ToString() +
					"\nSystem Memory Size: " + MBtoGB(SystemInfo.systemMemorySize) +
					"\nScreen Size: " + Screen.width.ToString() + "x" + Screen.height.ToString() ;
		}

		/// <summary>
		/// Maps graphicsShaderLevel codes to names; any other level, e.g. 45, yields an empty
		/// string.
		/// </summary>
		private string ShaderLevel(int level)
		{
			switch(level)
			{
				case 20:
					return "Shader Model 2.x";
				case 30:
					return "Shader Model 3.0";
				case 40:
					return "Shader Model 4.0 ( DX10.0 )";
				case 41:
					return "Shader Model 4.1 ( DX10.1 )";
				case 50:
					return "Shader Model 5.0 ( DX11.0 )";
			}

			return "";
		}


		/// <summary>
		/// Rounds up to whole gigabytes: 1536 MB gives 1.5, whose ceiling is 2, so "2GB"; 0 gives
		/// "0GB".
		/// </summary>
		private string MBtoGB(int mb)
		{
			return Mathf.Ceil(mb/1024.0f) + "GB";
		}

		/// <summary>
		/// Waits for the end of the frame before requesting the capture into the data folder, under
		/// a fixed file name that each report reuses.
		/// </summary>
		private IEnumerator TakeScreenshot() {
			yield return new WaitForEndOfFrame(); 
			filepath = Application.dataPath+"/debugscreenshot.png"; 
			Application.CaptureScreenshot(filepath); 
			// Switches to the form first, because SetEmailing clears body, so the annotation list
			// has to be appended after it.
			SetEmailing( true );
			
			//Compose adnotations
			{
				int j = 0;
				int size = _adnotations.Count;
				bool bHdr = true;
				for(; j < size; j++)
				{
					// Only annotations with text are listed, under a single header written before
					// the first one; if there are none, body stays empty.
					if(_adnotations[j].text != "")
					{
						if(bHdr)
						{
							body += "Adnotations:\n";
							bHdr = false;
						}

						body += "  - " + _adnotations[j].text + "\n";
					}
				}
			}
		}
	}
}
