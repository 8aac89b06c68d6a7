/*
 * Console node: on Print it logs its text. If the Object port is connected, it appends the
 * object's name, or "None" when the object is null.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Console", "Output", "0.7 0.7 0.9")]
	public class ConsoleNode : Node
	{
		[InputCommandPort("Print", "OnPrint")]
		CommandPort	print;

		[InputDataPort("Object", "")]
		GameObjectPort input;

		public string		text;

		void OnPrint()
		{
			if (input.Connected)
			{
				UnityEngine.Debug.Log(text + " " + ((input.Value != null) ? input.Value.name : "None"));
			}
			else
			{
				UnityEngine.Debug.Log(text);
			}
		}
	}
}
