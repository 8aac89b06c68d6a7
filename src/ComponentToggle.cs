/*
 * Pressing F7 stops and hides every active particle system, then on the next press reactivates
 * only the GameObjects it hid itself.
 */
using UnityEngine;

public class ComponentToggle : MonoBehaviour {

	private bool _active=true;

	private System.Collections.Generic.List<GameObject> _hidden = new System.Collections.Generic.List<GameObject>();

	// Update is called once per frame
	void Update () 
	{
		if(Input.GetKeyUp(KeyCode.F7))
		{
			_active =!_active;
			{
				// FindObjectsOfTypeAll also returns inactive objects, which is needed to find the
				// ones hidden earlier.
				Object[] psArray = Resources.FindObjectsOfTypeAll(typeof(ParticleSystem));

				foreach(Object ps in psArray)
				{	
					if(!_active)
					{
						if(((ParticleSystem)ps).gameObject.activeInHierarchy)
						{
							((ParticleSystem)ps).Stop();
							((ParticleSystem)ps).Clear();
							((ParticleSystem)ps).gameObject.SetActive(false);
							_hidden.Add(((ParticleSystem)ps).gameObject);
						}
					}
					else
					{
						if(_hidden.Remove(((ParticleSystem)ps).gameObject) && ((ParticleSystem)ps).gameObject.activeInHierarchy == false)
							((ParticleSystem)ps).gameObject.SetActive(true);
					}
				}
			}
		}
	}
}
