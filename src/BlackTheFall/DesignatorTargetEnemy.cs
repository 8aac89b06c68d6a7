/*
 * An enemy target that ignores focus, unfocus and deselect. On select it only raises the select
 * event in red and does not change the selection state. While enabled it is listed in the shared
 * ignore lists, for devices and for one character, and it leaves them on disable.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class DesignatorTargetEnemy : DesignatorTarget
    {
        public bool ignoredByDevices = false;
        public CommonCharController ignoredByCharacter = null;

        protected override void Awake()
        {
            base.Awake();
        }

        public override void Focus(Designator designator, bool validFocus)
        {
        }

        public override void Unfocus(Designator designator)
        {
        }

        public override void Select(bool validSelect)
        {
            CallSelectedHandler(validSelect, Color.red);
        }

        public override void Deselect()
        {
        }

        private void OnEnable()
        {
            // Registering on enable and unregistering on disable keeps the shared ignore lists
            // limited to enabled enemies.
            if (ignoredByDevices)
            {
                DesignatorTarget.RegisterDeviceIgnore(this);
            }
            if (ignoredByCharacter != null)
            {
                DesignatorTarget.RegisterIgnore(this, ignoredByCharacter);
            }
        }

        private void OnDisable()
        {
            if (ignoredByDevices)
            {
                DesignatorTarget.UnregisterDeviceIgnore(this);
            }
            if (ignoredByCharacter != null)
            {
                DesignatorTarget.UnregisterIgnore(this);
            }
        }
    }
}
