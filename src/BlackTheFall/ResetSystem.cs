/*
 * Keeps a global list of reset characters. On Run, it resets each of them for a checkpoint, then
 * marks every NavLinkAnchor usable and resets every WorkstationDispatcher found in the scene.
 * Registration accepts only characters with no sceneManager, or whose controller is the pet
 * controller, and the returned flag tells the caller which case applied.
 */
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace BlackTheFall
{
    public class ResetSystem
    {
        private List<BlackTheFall.ResetCharacter> _globalResetCharacters;

        //Reset Characters
        public bool RegisterResetCharacter(BlackTheFall.ResetCharacter resetCharacter)
        {
            if (resetCharacter.sceneManager == null || (resetCharacter.controller != null && resetCharacter.controller == GameManager.Instance.PetController))
            {
                // The list is created on the first accepted registration, so Run and Unregister
                // have to cope with it still being null.
                if (_globalResetCharacters == null)
                {
                    _globalResetCharacters = new List<ResetCharacter>();
                }
                _globalResetCharacters.Add(resetCharacter);
                return true;
			}
            return false;
        }

        public void UnregisterResetCharacter(BlackTheFall.ResetCharacter resetCharacter)
        {
            // Only characters whose controller is the pet controller are removed here; a character
            // registered because its sceneManager was null stays in the list.
            if (resetCharacter.controller == GameManager.Instance.PetController)
            {
                if (_globalResetCharacters != null)
                {
                    _globalResetCharacters.Remove(resetCharacter);
                }
            }
        }

        public void Run(PlayerCheckpoint checkpoint)
        {
            if (_globalResetCharacters != null)
            {
                foreach (BlackTheFall.ResetCharacter rChar in _globalResetCharacters)
                {
                    if (rChar != null)
                    {
                        bool perform = true;

                        // The pet is respawned and moved to the checkpoint's pet spawn. If the
                        // checkpoint has no pet spawn, the pet's own Run is skipped, while every
                        // other character still runs.
                        if (rChar.controller && rChar.controller == GameManager.Instance.PetController)
                        {
                            GameManager.Instance.PetController.ResetSpawn();

                            if (checkpoint.petSpawn)
                            {
                                rChar.ResetPosition = checkpoint.petSpawn.position;
                                rChar.ResetRotation = checkpoint.petSpawn.rotation;
                            }
                            else
                            {
                                perform = false;
                            }
                        }

                        if (perform)
                        {
                            rChar.Run();
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.Log("Invalid ResetCharacter found in global reset list!");
                    }
                }
            }

            // Anchors and dispatchers are not registered; they are searched for on each Run, so
            // whichever ones exist at that moment are reset.
            NavLinkAnchor[] navs = UnityEngine.Object.FindObjectsOfType<NavLinkAnchor>();
            foreach (NavLinkAnchor nav in navs)
            {
                nav.usable = true;
            }

            WorkstationDispatcher[] dispatchers = UnityEngine.Object.FindObjectsOfType<WorkstationDispatcher>();
            foreach (WorkstationDispatcher hub in dispatchers)
            {
                hub.Reset();
            }
        }
    }
}
