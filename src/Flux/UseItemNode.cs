/*
 * Each On input asks the NPC's CommonCharController inventory to use the item named itemName. The
 * controller is read from the NPC data port in OnNPC. Until it is found, or after _Reset clears
 * it, On does nothing.
 */
using BlackTheFall;
using UnityEngine;
using System;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Use item", "AI", "0.7 0.8 1")]
    public class UseItemNode : Node
    {
        // INPUTS
        [InputCommandPort("On", "OnUseItem")]
        CommandPort on;

        [InputDataPort("NPC", "OnNPC")]
        GameObjectPort npcObject;
        public String itemName;

        private CommonCharController _npcController;
        
        protected override void _Reset()
        {
            _npcController = null;
        }

        void OnNPC()
        {
            if (npcObject.Value)
            {
                _npcController = npcObject.Value.GetComponent<CommonCharController>();
            }
        }

        void OnUseItem()
        {
            if (_npcController == null)
                return;
            _npcController.ItemInventory.UseItem(itemName);
        }
    }
}
