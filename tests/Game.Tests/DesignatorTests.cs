/*
 * Builds guards with an AimIK, an ItemInventory and two hand slots, and checks how items behave in
 * them. The designator tests aim by turning the right hand toward a point, step frames, and then
 * read focus events, the selection link between guard and pet, the pet's movement and the beam's
 * length. The inventory test equips, swaps, stows and drops items, counting bounce-beam
 * LineRenderers by name. Other tests check the angular slot's aim factor, an enemy target's
 * selection colour, a machine's rim highlight, and a spline NPC's select volume changing layer
 * with its SelectionMaster.
 */
using System;
using System.Collections.Generic;
using BlackTheFall;
using RootMotion.FinalIK;
using StandIn;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Items: the designator's beam, focus and selection, the inventory's slots, the flashlight, and the
    // aim slots (a guard's hand, an angular slot; the player's cursor in PetTests, through the start's room).
    public class DesignatorTests
    {
        static void World()
        {
            TestRig.World();
            GameObject cam = new GameObject("Camera");
            // The MainCamera tag lets lookups of the main camera find this camera.
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
        }

        static GameObject Inactive(string name)
        {
            // Objects start inactive so their components can be filled in before they wake.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        static GameObject FlashlightPrefab()
        {
            GameObject go = Inactive("Flashlight");
            Flashlight f = go.AddComponent<Flashlight>();
            f.light = NpcRig.Child(go, "Light").AddComponent<Light>();
            NpcRig.Child(go, "Head").AddComponent<MeshRenderer>();
            // The light and head are in place before SetActive(true) wakes the Flashlight.
            go.SetActive(true);
            return go;
        }

        // A guard carrying items: an aim slot in the right hand (the designator's), an angular
        // slot in the left (the flashlight's), and the storage where stowed items wait.
        static AIBrain Guard(Vector3 pos, params GameObject[] items)
        {
            return TestRig.Worker(pos, br =>
            {
                CommonCharController guard = br.controller;
                guard.gameObject.AddComponent<AimIK>();
                ItemInventory inventory = guard.gameObject.AddComponent<ItemInventory>();
                inventory.controller = guard;
                // The items are handed over in the given order; the guard has a single storage
                // slot where stowed items are parented.
                inventory.items = new List<GameObject>(items);
                inventory.storageSlots = new List<GameObject> { NpcRig.Child(guard.gameObject, "Storage") };
                // The designator is taken in the right-hand AimSlot and the flashlight in the
                // left-hand AngularAimSlot.
                Slot<AimSlot>(guard, inventory, "RightHand");
                Slot<AngularAimSlot>(guard, inventory, "LeftHand");
            });
        }

        static T Slot<T>(CommonCharController guard, ItemInventory inventory, string name) where T : AimSlot
        {
            GameObject hand = NpcRig.Child(guard.gameObject, name);
            // Each hand sits 1 up and 0.3 ahead of the guard.
            hand.transform.localPosition = new Vector3(0, 1, 0.3f);
            T slot = hand.AddComponent<T>();
            slot.controller = guard;
            slot.inventory = inventory;
            slot.aimTarget = NpcRig.Child(hand, "AimTarget").transform;
            return slot;
        }

        /// <summary>
        /// Finds the designator under the guard wherever the inventory has parented it, whether in
        /// a hand or in storage.
        /// </summary>
        static Designator Held(AIBrain guard) { return guard.GetComponentInChildren<Designator>(); }

        // What the guard's aiming does: the hand, and the item in it, turns to the point.
        static void Aim(AIBrain guard, Vector3 at)
        {
            Transform hand = guard.transform.Find("RightHand");
            // Only RightHand is turned, so this aims the designator's slot and nothing in the left
            // hand.
            hand.rotation = Quaternion.LookRotation(at - hand.position);
        }

        [Fact]
        public void AGuardsBeamFocusesThePetSelectsItAndSendsItToAPointOnTheFloor()
        {
            World();
            PetController pet = NpcRig.Pet(new Vector3(0, 0, 5));
            AIBrain guard = Guard(Vector3.zero, PlayerRig.Designator());
            Designator designator = Held(guard);
            AimSlot slot = (AimSlot)designator.currentSlot;
            var focused = new List<DesignatorTarget>();
            // Records each focus event in order; the assert below expects exactly one, for the
            // pet's target.
            designator.OnFocusHandler += (d, t) => focused.Add(t);
            slot.Activate(true);
            Aim(guard, pet.designatorTarget.transform.position);
            Host.Step(2);
            Assert.Equal(new[] { pet.designatorTarget }, focused);
            Assert.True(slot.Sticky);

            // Using the slot while the pet is focused links both ways: the pet's SelectionMaster
            // and the guard's SelectionChild.
            slot.Use(true);
            Host.Step(2);
            Assert.Same(guard.controller, pet.SelectionMaster);
            Assert.Same(pet, guard.controller.SelectionChild);

            // a point within the 3 that an NPC master lets its pet stray (further, it comes back to him)
            Aim(guard, new Vector3(2, 0, 2));
            Host.Step(2);
            slot.Use(true);
            Host.Step(200);
            // After 200 steps the pet must be within 0.4 of the floor point and still selected by
            // the guard.
            Assert.InRange(Vector3.Distance(pet.transform.position, new Vector3(2, 0, 2)), 0f, 0.4f);
            Assert.Same(guard.controller, pet.SelectionMaster);
            Assert.Empty(Host.Exceptions);
        }

        static int Count(string name)
        {
            int n = 0;
            // Counts by exact name, so only instantiated copies carrying Unity's "(Clone)" suffix
            // are counted.
            foreach (LineRenderer l in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
                if (l.name == name)
                    n++;
            return n;
        }

        [Fact]
        public void TheInventoryEquipsOneItemAtATimeStowsTheRestAndDropsItemsWithTheirBeams()
        {
            World();
            AIBrain guard = Guard(Vector3.zero, PlayerRig.Designator(), FlashlightPrefab());
            ItemInventory inventory = guard.GetComponent<ItemInventory>();
            Transform storage = guard.transform.Find("Storage"), right = guard.transform.Find("RightHand"), left = guard.transform.Find("LeftHand");
            Designator designator = (Designator)inventory.GetItem("Designator");
            Flashlight flashlight = (Flashlight)inventory.GetItem("Flashlight");
            // At the start the designator is equipped in the right hand, while the flashlight
            // waits in storage and is disabled.
            Assert.Same(designator, guard.controller.ActiveItemSlot.CurrentItem);
            Assert.Same(right, designator.transform.parent);
            Assert.Same(storage, flashlight.transform.parent);
            Assert.False(flashlight.enabled);

            // The item in use is put away when another is taken.
            guard.controller.ActiveItemSlot.Activate(true);
            Host.Step(2);
            Assert.Same(designator, guard.controller.ActiveItem);
            // UseItem returns true at once, but the swap needs the slot to be activated and 30
            // frames before the flashlight is the active item.
            Assert.True(inventory.UseItem("Flashlight"));
            guard.controller.ActiveItemSlot.Activate(true);
            Host.Step(30);
            Assert.Same(flashlight, guard.controller.ActiveItem);
            Assert.Same(left, flashlight.transform.parent);
            Assert.Same(storage, designator.transform.parent);
            Assert.False(designator.enabled);
            Assert.True(flashlight.light.enabled);
            Assert.True(flashlight.transform.Find("Head").GetComponent<MeshRenderer>().enabled);

            // Stowing turns off the flashlight's light, puts it back in storage and leaves no
            // active item.
            Assert.True(inventory.StowItem());
            Assert.Null(guard.controller.ActiveItem);
            Assert.False(flashlight.light.enabled);
            Assert.Same(storage, flashlight.transform.parent);

            // Each designator brings its two bounce beams; dropping it takes both away.
            Assert.Equal(4, Count("BounceBeam(Clone)"));
            Assert.True(inventory.DropItem("Designator"));
            Host.Step(2);
            // After the drop, the inventory no longer returns the designator by name.
            Assert.Null(inventory.GetItem("Designator"));
            Assert.Equal(2, Count("BounceBeam(Clone)"));
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void AnAngularSlotAimsItsItemAtTheTargetAndRestrictedRangeStopsTheBeamThere()
        {
            World();
            AIBrain guard = Guard(Vector3.zero, PlayerRig.Designator(), FlashlightPrefab());
            ItemInventory inventory = guard.GetComponent<ItemInventory>();
            inventory.UseItem("Flashlight");
            AngularAimSlot slot = (AngularAimSlot)guard.controller.ActiveItemSlot;
            slot.Activate(true);
            // A target 3 up and 3 ahead gives a 45 degree elevation, so AimFactor = (sin 45° + 1)
            // / 2 ≈ (0.707 + 1) / 2 ≈ 0.854. Aiming 3 down gives ≈ 0.146.
            slot.aimTarget.position = slot.transform.position + new Vector3(0, 3, 3);
            Host.Step(30);
            Assert.Equal((Mathf.Sin(45 * Mathf.Deg2Rad) + 1) / 2, guard.controller.AimFactor, 2);
            slot.aimTarget.position = slot.transform.position + new Vector3(0, -3, 3);
            Host.Step(2);
            Assert.Equal((Mathf.Sin(-45 * Mathf.Deg2Rad) + 1) / 2, guard.controller.AimFactor, 2);

            // The designator's slot stops the beam at its aim target when its range is restricted.
            inventory.UseItem("Designator");
            AimSlot aim = (AimSlot)guard.controller.ActiveItemSlot;
            aim.Activate(true);
            // With restrictRange on, the beam ends at the aim target 4 ahead. Turned off, it runs
            // its full 15. Both lengths are checked to one decimal place.
            aim.restrictRange = true;
            aim.aimTarget.position = aim.transform.position + new Vector3(0, 0, 4);
            Host.Step(2);
            LineRenderer beam = Held(guard).beam;
            Assert.Equal(4f, Vector3.Distance(beam.GetPosition(0), beam.GetPosition(1)), 1);
            aim.restrictRange = false;
            Host.Step(2);
            Assert.Equal(15f, Vector3.Distance(beam.GetPosition(0), beam.GetPosition(1)), 1);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void EnemyAndMachineTargetsWakeAsTargetsDo()
        {
            World();
            AIMarker enemyMarker = TestRig.Marker("EnemyMarker", Vector3.zero);
            // The marker uses itself as its waypoint.
            enemyMarker.waypoint = enemyMarker.transform;
            GameObject enemyGo = Inactive("Enemy");
            DesignatorTargetEnemy enemy = enemyGo.AddComponent<DesignatorTargetEnemy>();
            enemy.marker = enemyMarker;
            // The enemy is woken only after its marker has been assigned.
            NpcRig.Wake(enemy);
            var selected = new List<Color>();
            enemy.OnSelectTargetHandler += (valid, color) => selected.Add(color);

            // A companion sent to the enemy's marker marks it selected, in red.
            enemyMarker.SetWaypointMarker(new GameObject("WaypointFx"));
            // Exactly one selection event is raised, and its colour is red.
            Assert.Equal(new[] { Color.red }, selected);

            AIBrain guard = Guard(new Vector3(0, 0, -3), PlayerRig.Designator());
            GameObject machineGo = Inactive("Machine");
            machineGo.transform.position = new Vector3(0, 1, 3);
            DesignatorTargetMachine machine = machineGo.AddComponent<DesignatorTargetMachine>();
            MeshRenderer mesh = machineGo.AddComponent<MeshRenderer>();
            Scenes.Deserialized(machineGo);
            // The mesh is listed for highlighting before the machine is activated.
            machine.highlightMeshes.Add(mesh);
            machineGo.SetActive(true);
            machine.Focus(Held(guard), true);
            Host.Step(30);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            mesh.GetPropertyBlock(block);
            // After 30 frames of focus, the mesh's property block must carry a _RimIntensity of at
            // least 2.
            Assert.True(block.GetFloat("_RimIntensity") >= 2f);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void ASelectedSplineNpcLeavesTheDesignatorTargetsAndReturnsWhenReleased()
        {
            World();
            AIBrain guard = Guard(Vector3.zero);
            SplineNPCController npc = NpcRig.Character<SplineNPCController>("Soldier", new Vector3(0, 0, 4));
            npc.selectVolume = NpcRig.SelectVolume(npc).gameObject;
            NpcRig.Wake(npc);
            Host.Step(2);
            // The layer index is looked up by name; the volume starts on the DesignatorTargets
            // layer.
            var targets = LayerMask.NameToLayer("DesignatorTargets");
            Assert.Equal(targets, npc.selectVolume.layer);

            npc.SelectionMaster = guard.controller;
            // Setting a master moves the volume to DesignatorIgnore in the same call, and clearing
            // it restores the targets layer.
            Assert.Equal(LayerMask.NameToLayer("DesignatorIgnore"), npc.selectVolume.layer);
            npc.SelectionMaster = null;
            Assert.Equal(targets, npc.selectVolume.layer);
            Assert.Empty(Host.Exceptions);
        }
    }
}
