using UnityEngine;

namespace BlackTheFall
{	
	//simple base class
	public class BaseTrigger : MonoBehaviour
	{

	}
}
