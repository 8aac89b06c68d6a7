/*
 * Manages a character's items. Start clones each item prefab into the first storage slot and
 * equips the first one. Slots and sockets are added through RegisterSlot and RegisterSocket. An
 * item is equipped by parenting it under the first registered slot matching its usage slot type,
 * and stowed by parenting it back under storageSlots[0]. The controller's ActiveItemSlot records
 * what is equipped, and Awake links the controller back to this inventory. Items are looked up by
 * GameObject name, which each clone copies from its prefab.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
    public class ItemInventory : MonoBehaviour
    {
        public CommonCharController controller;

        /// <summary>
        /// Each item gameobject must have a CharacterItem component.
        /// </summary>
        public List<GameObject> items;

        /// <summary>
        /// Each storage slot must have a CharacterItemSlot component.
        /// </summary>
        public List<GameObject> storageSlots;

        /// <summary>
        /// _GetSlot reads this list, so slots must be registered before Start spawns the items.
        /// </summary>
        protected List<CharacterItemSlot> _slots;
        protected List<CharacterItemSocket> _sockets;

        /// <summary>
        /// Holds the spawned clones, not the prefabs in items; lookups compare names.
        /// </summary>
        protected List<CharacterItem> _itemInstances;

        // Use this for initialization
        void Awake()
        {
            // The controller is required because the other methods read its active item and slot.
            if (controller == null)
            {
                throw new System.Exception("ItemInventory component does not have a Controller assigned!");
            }
            controller.ItemInventory = this;
        }

        void Start()
        {
            _SpawnItems();

            // Equips the first item by its prefab name, which its clone shares.
            if (items.Count != 0)
            {
                UseItem(items[0].name);
            }
        }

        public bool UseItem(string itemName)
        {
            // A different active item is stowed before switching. If no instance then matches, the
            // old item stays stowed and false is returned.
            if (controller.ActiveItem != null && controller.ActiveItem.name != itemName)
            {
                _StowActiveItem();
            }

            foreach (CharacterItem item in _itemInstances)
            {
                if (item.name == itemName)
                {
                    return _UseItem(item);
                }
            }

            return false;
        }

        public CharacterItem GetItem(string itemName)
        {
            if (_itemInstances == null || _itemInstances.Count == 0)
            {
                return null;
            }

            foreach (CharacterItem item in _itemInstances)
            {
                if (item.name == itemName)
                {
                    return item;
                }
            }

            return null;
        }

        public void ResetSlots()
        {
            if (_slots != null)
            {
                foreach (CharacterItemSlot slot in _slots)
                {
                    slot.Reset(CharacterItemSlot.E_ITEM_RESET_MODES.FULL);
                }
            }
        }

        public void Clear()
        {
            if (_itemInstances == null || _itemInstances.Count == 0)
            {
                return;
            }

            // Stows first so the active slot no longer refers to an item that is about to be
            // destroyed.
            if (controller.ActiveItemSlot != null)
            {
                _StowActiveItem();
            }

            foreach (CharacterItem item in _itemInstances)
            {
                Object.DestroyImmediate(item.gameObject);
            }

            _itemInstances.Clear();
        }

        public bool StowItem(string itemName = "")
        {
            // Only the empty name stows, and only when something is equipped; any named request
            // returns false.
            if (itemName == string.Empty && controller.ActiveItemSlot != null)
            {
                _StowActiveItem();
                return true;
            }

            return false;
        }

        public bool AddItem(GameObject itemObject)
        {
            // The passed object must carry a CharacterItem; it is cloned, so the object itself is
            // not kept.
            CharacterItem item = itemObject.GetComponent<CharacterItem>();

            if (item == null)
            {
                return false;
            }

            // A newly spawned item is equipped at once, which stows the current one.
            if (_SpawnItem(item))
            {
                UseItem(item.name);
                return true;
            }

            return false;
        }

        public bool DropItem(string itemName)
        {
            CharacterItem item = null;

            // The equipped item is deactivated and unlinked from its slot; otherwise a stowed
            // instance is found by name.
            if (controller.ActiveItemSlot != null && controller.ActiveItemSlot.CurrentItem.name == itemName)
            {
                controller.ActiveItemSlot.Activate(false);
                item = controller.ActiveItemSlot.CurrentItem;
                controller.ActiveItemSlot.CurrentItem = null;
                controller.ActiveItemSlot = null;
            }
            else if (_itemInstances != null)
            {
                foreach (CharacterItem it in _itemInstances)
                {
                    if (it.name == itemName)
                    {
                        item = it;
                        break;
                    }
                }
            }

            if (item)
            {
                _itemInstances.Remove(item);
                Destroy(item.gameObject);
                return true;
            }

            return false;
        }

        public void RegisterSlot(CharacterItemSlot slot)
        {
            if (_slots == null)
            {
                _slots = new List<CharacterItemSlot>();
            }
            _slots.Add(slot);
        }

        public void RegisterSocket(CharacterItemSocket socket)
        {
            if (_sockets == null)
            {
                _sockets = new List<CharacterItemSocket>();
            }
            _sockets.Add(socket);
        }

        public CharacterItemSocket GetSocket(string name)
        {
            if (_sockets == null)
            {
                return null;
            }

            foreach (CharacterItemSocket socket in _sockets)
            {
                if (socket.name == name)
                {
                    return socket;
                }
            }

            return null;
        }

        protected bool _UseItem(CharacterItem item)
        {
            // _GetSlot returns the first registered slot whose type is the item's usage type or a
            // subclass of it.
            CharacterItemSlot slot = _GetSlot(item.GetUsageSlotType());
            slot.CurrentItem = item;
            item.transform.parent = slot.gameObject.transform;
            item.transform.localPosition = Vector3.zero;
            item.transform.localRotation = Quaternion.identity;
            controller.ActiveItemSlot = slot;

            // Only a controller tagged Player turns on the DesignatorTarget marker for the item.
            if (controller.tag == "Player")
            {
                item.UseMarker(true, "DesignatorTarget");
            }

            return true;
        }

        protected void _StowActiveItem()
        {
            // The slot is deactivated and fully reset before its item is taken, then the item is
            // parented at zero offset under the first storage slot.
            controller.ActiveItemSlot.Activate(false);
            controller.ActiveItemSlot.Reset(CharacterItemSlot.E_ITEM_RESET_MODES.FULL);
			CharacterItem item = controller.ActiveItemSlot.CurrentItem;
            controller.ActiveItemSlot.CurrentItem = null;
            controller.ActiveItemSlot = null;
            
            item.transform.parent = storageSlots[0].transform;
            item.transform.localPosition = Vector3.zero;
            item.transform.localRotation = Quaternion.identity;
        }

        protected void _SpawnItems()
        {
            foreach (GameObject itemObject in items)
            {
                CharacterItem item = itemObject.GetComponent<CharacterItem>();
                if (item != null)
                {
                    _SpawnItem(item);
                }
            }
        }

        protected bool _SpawnItem(CharacterItem item)
        {
            CharacterItemSlot slot = _GetSlot(item.GetUsageSlotType());
            // A null slot means no registered slot fits, and the item is not spawned.
            if (slot != null)
            {
                GameObject itemObject = Object.Instantiate(item.gameObject) as GameObject;
                // The clone's ResetObject components are destroyed, so only the prefab keeps them.
                ResetObject[] ros = itemObject.GetComponents<ResetObject>();
                foreach (ResetObject ro in ros)
                {
                    UnityEngine.Object.Destroy(ro);
                }
                // Instantiate adds a clone suffix to the name; restoring the prefab name keeps
                // name lookups working.
                itemObject.name = item.gameObject.name;

                item = itemObject.GetComponent<CharacterItem>();
                // Clones start deactivated, silent and with the component disabled until they are
                // equipped.
                item.Activate(false, true);
                item.enabled = false;

                if (_itemInstances == null)
                {
                    _itemInstances = new List<CharacterItem>();
                }

                _itemInstances.Add(item);
                
                itemObject.transform.parent = storageSlots[0].transform;
                itemObject.transform.localPosition = Vector3.zero;
                itemObject.transform.localRotation = Quaternion.identity;

                return true;
            }

            return false;
        }

        protected CharacterItemSlot _GetSlot(System.Type t)
        {
            foreach (CharacterItemSlot slot in _slots)
            {
                // A slot of a derived type can serve an item that asks for the base type; the
                // first match in registration order wins.
                if (slot.GetType() == t || slot.GetType().IsSubclassOf(t))
                {
                    return slot;
                }
            }

            return null;
        }
    }
}
