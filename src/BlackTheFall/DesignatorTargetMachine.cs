/*
 * A target that several designators can focus at once. A counter raises the focus event only on
 * the first focus and the unfocus event only when the last focus leaves. Select and deselect do
 * nothing.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class DesignatorTargetMachine : DesignatorTarget
    {
        uint refCount = 0;

        // Initialize
        protected override void Awake()
        {
            base.Awake();
            refCount = 0;
        }

        /// <summary>
        /// This hides the base Reset instead of overriding it, so it runs only when called through
        /// this type; it clears the count but not the base flags.
        /// </summary>
        public new void Reset()
        {
            refCount = 0;
        }

        public override void Focus(Designator designator, bool validFocus)
        {
            if (refCount == 0)
                _CallFocusTargetHandler(designator, validFocus);
            ++refCount;
        }

        public override void Unfocus(Designator designator)
        {
            // Guards the unsigned count, which would wrap around to its maximum if decremented at
            // zero.
            if (refCount == 0)
                return;
            --refCount;
            if (refCount == 0)
                _CallUnfocusTargetHandler(designator);
        }

        public override void Select(bool validSelect)
        {
        }

        public override void Deselect()
        {
        }
    }
}
