/*
 * Puts a character back at a stored or checkpoint-specific pose when the game resets it. Start
 * registers the component with the game manager's reset system and records the starting pose. If
 * the reset system refuses the registration, Start registers it with every checkpoint of the
 * assigned scene manager instead. Run chooses the pose, may reactivate a disabled controller,
 * resets Flux graphs, moves the character, resets its AI brain, raises OnResetCharacterHandler and
 * re-toggles the interaction trigger colliders. RunFast repeats the movement, brain and trigger
 * steps without choosing a checkpoint pose, checking activation or raising the event.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ResetCharacter : MonoBehaviour
    {
        public CommonCharController controller;
        public AIBrain brain;
        public GameObject hierarchyRoot;                    // Reset all Flux.Graphs within this object's hierarchy

        /// <summary>
        /// When this list is null or empty, an inactive controller stays inactive and Run returns
        /// early.
        /// </summary>
        public PlayerCheckpoint[] enabledCheckpoints;       // Reactivate controller if not active and checkpoint is any in this list

        public delegate void OnResetCharacter(CommonCharController controller);
        /// <summary>
        /// Raised near the end of Run, after the move and brain reset, with the controller field;
        /// that field is null for characters moved through their own transform.
        /// </summary>
        public event OnResetCharacter OnResetCharacterHandler;

        /// <summary>
        /// Read only in Start, and only when the reset system refuses registration, so it must be
        /// assigned before Start runs.
        /// </summary>
        [HideInInspector]
        public SceneManager sceneManager;

        private Vector3 _position;
        private Quaternion _rotation;

        /// <summary>
        /// These setters overwrite the pose captured in Start. Run uses them only when no
        /// ResetCharacterPosition matches the current checkpoint.
        /// </summary>
        public Vector3 ResetPosition { set { _position = value; } }
        public Quaternion ResetRotation { set { _rotation = value; } }

        // Use this for initialization
        void Start ()
        {
            // Without a game manager the component never registers or records its starting pose,
            // so the stored pose keeps its default values unless set through the properties.
            if (GameManager.Instance == null)
            {
                return;
            }

            // A false result from the reset system makes each checkpoint of the scene manager hold
            // this component instead.
            if (!GameManager.Instance.ResetSystem.RegisterResetCharacter(this))
            {
                if (sceneManager != null)
                {
                    foreach (PlayerCheckpoint checkpoint in sceneManager.Checkpoints)
                    {
                        checkpoint.RegisterResetCharacter(this);
                    }
                }
            }

            // The pose is taken from the transform as it stands at Start, after registration;
            // later ResetPosition or ResetRotation assignments replace it.
            _position = transform.position;
            _rotation = transform.rotation;
        }

        public void Unregister()
        {
            // Removes only the reset system registration; registrations made with checkpoints in
            // Start are left as they are.
            GameManager.Instance.ResetSystem.UnregisterResetCharacter(this);
        }

        /// <summary>
        /// Resets every Flux.Graph on go and its active children in two passes, so all PREPARE
        /// calls complete before the first RUN call.
        /// </summary>
        public static void ResetChildGraphs(GameObject go)
        {
            Flux.Graph[] graphs = go.GetComponentsInChildren<Flux.Graph>();

            foreach (Flux.Graph graph in graphs)
            {
                graph.PerformReset(Flux.RESET_STAGE.PREPARE);
            }

            foreach (Flux.Graph graph in graphs)
            {
                graph.PerformReset(Flux.RESET_STAGE.RUN);
            }
        }

        public void Run()
        {
            Vector3 position = _position;
            Quaternion rotation = _rotation;

            // The first ResetCharacterPosition on this GameObject whose checkpoint equals the
            // current checkpoint overrides the stored pose; with no match, the pose from Start or
            // the setters is used.
            ResetCharacterPosition[] positionsArray = GetComponents<ResetCharacterPosition>();

            foreach (ResetCharacterPosition resetPosition in positionsArray)
            {
                if (resetPosition.checkpoint == GameManager.Instance.CurrentCheckpoint)
                {
                    position = resetPosition.position.position;
                    rotation = resetPosition.position.rotation;
                    break;
                }
            }

            if(controller != null)
            {
                // An inactive controller is reactivated only when the current checkpoint is in
                // enabledCheckpoints. Otherwise Run returns here and skips the move, brain reset,
                // event and trigger refresh.
                if (!controller.gameObject.activeInHierarchy)
                {
                    if (enabledCheckpoints == null ||
                        enabledCheckpoints.Length == 0)
                    {
                        return;
                    }

                    if (System.Array.IndexOf(enabledCheckpoints, GameManager.Instance.CurrentCheckpoint) >= 0)
                    {
                        controller.gameObject.SetActive(true);
                    }
                    else
                    {
                        return;
                    }
                }

                // Navigation-driven characters get their graphs reset and the navigation agent
                // moved to the same position; plain controllers are only repositioned, with no
                // graph reset.
                NavCharController navController = controller as NavCharController;
                if (navController)
                {
                    if (hierarchyRoot)
                    {
                        ResetChildGraphs(hierarchyRoot);
                    }
                    else
                    {
                        ResetChildGraphs(this.gameObject);
                    }

                    controller.SetCharPos(position);
                    navController.MoveNavigationAgent(position, true);
                    controller.SetCharOrientation(rotation);
                }
                else
                {
                    controller.SetCharPos(position);
                    controller.SetCharOrientation(rotation);
                }

                // Spawn runs after the pose is applied, in both branches.
                controller.Spawn();
            }
            else
            {
                // With no controller, the graphs are reset and this GameObject's own transform is
                // moved.
                if (hierarchyRoot)
                {
                    ResetChildGraphs(hierarchyRoot);
                }
                else
                {
                    ResetChildGraphs(this.gameObject);
                }

                transform.position = position;
                transform.rotation = rotation;
            }

            if (brain)
            {
                brain.ResetBrain();
            }

            if (OnResetCharacterHandler != null)
            {
                OnResetCharacterHandler(controller);
            }

            //HACK: Force reset of enter exit triggers to avoid problemos with new transform positions
            InteractionTrigger[] interactions = GetComponentsInChildren<InteractionTrigger>();
            foreach (InteractionTrigger interact in interactions)
            {
                Collider collider = interact.GetComponent<Collider>();
                collider.enabled = false;
                collider.enabled = true;
            }
        }

        /// <summary>
        /// Does the same movement, Spawn, brain reset and trigger refresh as Run, but always from
        /// the stored pose. It does not check controller activation or raise
        /// OnResetCharacterHandler, and it dereferences controller, so a controller must be
        /// assigned.
        /// </summary>
        public void RunFast()
        {
            Vector3 position = _position;
            Quaternion rotation = _rotation;

            NavCharController navController = controller as NavCharController;
            if (navController)
            {
                if (hierarchyRoot)
                {
                    ResetChildGraphs(hierarchyRoot);
                }
                else
                {
                    ResetChildGraphs(this.gameObject);
                }

                controller.SetCharPos(position);
                navController.MoveNavigationAgent(position, true);
                controller.SetCharOrientation(rotation);
            }
            else
            {
                controller.SetCharPos(position);
                controller.SetCharOrientation(rotation);
            }

            controller.Spawn();

            if (brain)
            {
                brain.ResetBrain();
            }

            //HACK: Force reset of enter exit triggers to avoid problemos with new transform positions
            InteractionTrigger[] interactions = GetComponentsInChildren<InteractionTrigger>();
            foreach (InteractionTrigger interact in interactions)
            {
                Collider collider = interact.GetComponent<Collider>();
                collider.enabled = false;
                collider.enabled = true;
            }
        }
    }
}
