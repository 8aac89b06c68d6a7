/*
 * Turns one assigned item on or off as a unit: it enables, shows and activates the item, or
 * deactivates, hides and disables it. Start applies activateOnStart silently, and every later call
 * is not silent.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class GenericItemSlot : MonoBehaviour
    {
        public CharacterItem item;

        public GameObject itemAsset;

        public bool activateOnStart = true;

        protected bool _silentActivate = true;

        public bool IsActive
        {
            get
            {
                return item.gameObject.activeInHierarchy;
            }
        }

        public void Activate(bool value)
        {
            if (value)
            {
                // The object is enabled before Show and Activate, and in the other branch it is
                // disabled only after Hide, so the item's methods always run on an active object.
                item.gameObject.SetActive(value);
                item.Show();
                item.Activate(true, _silentActivate);
            }
            else
            {
                item.Activate(false, _silentActivate);
                item.Hide();
                item.gameObject.SetActive(false);
            }
        }

        // Use this for initialization
        void Start()
        {
            Activate(activateOnStart);
            _silentActivate = false;
        }
    }
}
