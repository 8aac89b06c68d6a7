/*
 * Each frame moves this object onto the player, or onto a named child of the player, and keeps its
 * own height when vertically is false.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class TrackPlayer : MonoBehaviour
    {
        //vars
        public string   childName;
        protected Transform _child;
        public bool     vertically = true;

        //functions
        void        Start()
        {
            _ObtainChild();
        }

        /// <summary>
        /// Runs only from Start. If the name is empty, the player is not ready yet or no child
        /// matches, _child stays null and Update follows the player's root.
        /// </summary>
        protected void  _ObtainChild()
        {
            if(childName != string.Empty &&
                GameManager.Instance && GameManager.Instance.PlayerController)
            {
                var     child = Utils.GetChildWithName(GameManager.Instance.PlayerController.transform, childName);
                if(child)
                {
                    _child = child.transform;
                }
            }
        }

        void        Update()
        {
            if(GameManager.Instance && GameManager.Instance.PlayerController)
            {
                Transform   target;
                if(_child)
                    target = _child;
                else
                    target = GameManager.Instance.PlayerController.transform;

                if(vertically)
                    transform.position = target.position;
                else
                {
                    var  targetPosition = target.position;
                    // Only X and Z follow the target.
                    transform.position = new Vector3(targetPosition.x, transform.position.y, targetPosition.z);
                }
            }
        }
    }
}
