using UnityEngine;

namespace BlackTheFall
{
    /// <summary>
    /// Editor helper for a ledge that can be grabbed; its gizmos preview jump, grab and drop reach
    /// using the player controller's tuning values scaled by the per-ledge factors below.
    /// </summary>
    public class LedgeGrab : SceneObject
    {
        // flag for pets
        public bool forPet = false;


        // Anchors for the nav links.  Ledge grab gets removed and replaced by anchors if agent gets on a mesh link!
        public Transform[] anchors;

        public bool allowClimb = true;

        // Boolean for whether we can use ledge to grab when falling
        public bool allowGrabFromFall = true;

        // keeping track of the current values - for debugging
        public CommonCharController.ANIM_LEDGE_TYPE forceLedgeType = CommonCharController.ANIM_LEDGE_TYPE.UNKNOWN;

        // Factors to control jump from and to the ledge
        public float ledgeJumpDistanceFactor = 1.0f;
        /// <summary>
        /// Each factor multiplies the matching controller distance, so 1.0 keeps the controller
        /// value and 0.5 halves it for this ledge only.
        /// </summary>
        public float ledgeDynamicJumpDistanceFactor = 1.0f;
        public float ledgeLongJumpDistanceFactor = 1.0f;
        public float ledgeRunLongJumpDistanceFactor = 1.0f;
        public float ledgeGrabUpFactor = 1.0f;

        // size of the plane for drawing the different zones
        public float planeSize = 4.0f;
        protected float planeWidth = 0.02f;

        //-------------------------------
        // Draw settings for ledge landing area
        public bool drawWalls = true;
        public float wallsAlpha = 0.8f;

        //-------------------------------
        // Draw settings for vert jumping to anchor (under)
        public bool drawVertJumpToGrab = true;
        public float vertJumpToGrabAlpha = 0.5f;

        //-------------------------------
        // Draw settings for horizontal jumping to anchor
        public bool drawHorizJumpToGrab = true;
        public float horizJumpToGrabAlpha = 0.5f;

        //-------------------------------
        // Draw settings for grabbing if falling (little to the side)
        public bool drawGrabFromFall = true;
        public float grabFromFallAlpha = 0.5f;

        //-------------------------------
        // Draw settings for going down below the ledge draw distance
        public bool drawGoDownDistance = true;
        public float goDownDistanceAlpha = 0.5f;

        /// <summary>
        /// Wraps the forPet field; ledges flagged for pets skip the gizmo preview.
        /// </summary>
        public bool ForPet
        {
            get => forPet;
            set => forPet = value;
        }

        void Start() {
            // Anchors are optional; a null array registers nothing. Each anchor is registered once
            // at start with null extra arguments.
            if (anchors != null) {
                // Register ledge grab anchors
                foreach (var anchor in anchors) {
                    NavLinkAnchor.AddAnchor(anchor, null, null);
                }
            }
        }


        void FixedUpdate() {
        }

        private void OnDrawGizmosSelected() {
            // Pet ledges draw no preview, since the reach values come from the player controller.
            if (forPet) return;

            // do I have a player?
            SplineCharController controller = FindObjectOfType<BlackController>();

            // Without a BlackController in the scene there are no reach values to draw, so nothing
            // is drawn.
            if (!controller) return;

            // Plane scaling - to see it smaller in editor
            Vector3 plane_scale = new Vector3(1.0f, 1.0f, 1.0f);

            // Plane offset - to allow the position of the top surfaco to be at my position
            Vector3 plane_pos = new Vector3(0.0f, 0.0f, 0.0f);

            // Every gizmo below is placed in the ledge's local space: local Z points away from the
            // wall, local -Y is below the edge.
            Matrix4x4 trans_mat = Matrix4x4.TRS(transform.position, transform.rotation, plane_scale);

            // render the walls for visual clue
            if (drawWalls) {
                // Draw the wall
                Gizmos.color = new Color(1f, 1f, 1f, wallsAlpha);

                // Wall height is the NORMAL jump-up height scaled by ledgeGrabUpFactor; for a
                // height of 2 and a factor of 0.5 the wall is drawn 1 unit tall.
                float ledgeType = controller.ledgeJumpUpHeights[(int) CommonCharController.ANIM_LEDGE_TYPE.NORMAL];

                ledgeType *= ledgeGrabUpFactor;
                // Small nudge up and back so the wall and top do not z-fight with the level
                // geometry at the edge.
                Vector3 offset = new Vector3(0.0f, 0.05f, -0.05f);

                // Wall
                Vector3 scale = new Vector3(planeSize, ledgeType, planeWidth);
                // Centered half its height below the edge so the wall's top sits at the ledge
                // position.
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -ledgeType / 2f, -planeWidth / 2f) + offset,
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                // Top
                scale = new Vector3(planeSize, planeWidth, planeSize);
                // Top surface extends planeSize behind the edge, on the negative Z side.
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -planeWidth / 2f, -planeSize / 2f) + offset,
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);
            }


            // JUMP UP TO ANCHOR
            if (drawVertJumpToGrab) {
                // Increased distances upwards from which the ledge hold animation start
                float verticalJumpDist = controller.ledgeJumpUpHeights[(int) CommonCharController.ANIM_LEDGE_TYPE.SMALL];
                // Two planes in front of the wall: the SMALL jump height unscaled, and the NORMAL
                // height scaled by ledgeGrabUpFactor, marking the band from which a vertical jump
                // reaches the ledge.
                float verticalJumpDist2 = controller.ledgeJumpUpHeights[(int) CommonCharController.ANIM_LEDGE_TYPE.NORMAL] * ledgeGrabUpFactor;

                Gizmos.color = new Color(0.0f, 1.0f, 0.0f, vertJumpToGrabAlpha);
                Vector3 scale = new Vector3(planeSize, planeWidth, planeSize);

                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -verticalJumpDist - planeWidth / 2f, planeSize / 2f), Quaternion.identity,
                    plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -verticalJumpDist2 - planeWidth / 2f, planeSize / 2f),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);
            }

            // JUMP FROM LEDGE TO ANCHOR  (horizontally)
            if (drawHorizJumpToGrab) {
                Gizmos.color = new Color(1.0f, 1.0f, 0.0f, horizJumpToGrabAlpha);

                // Same scaled NORMAL height as the wall, so each yellow marker spans from the edge
                // down to that depth.
                float level_depth = controller.ledgeJumpUpHeights[(int) CommonCharController.ANIM_LEDGE_TYPE.NORMAL];

                level_depth *= ledgeGrabUpFactor;

                // jump forward distance
                Vector3 scale = new Vector3(planeSize, level_depth, planeWidth);

                // Each marker sits at its jump distance times its own factor along local Z; for a
                // distance of 3 and a factor of 1.5 the marker is 4.5 units out.
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -level_depth / 2f, controller.ledgeJumpDistance * ledgeJumpDistanceFactor),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                // dynamic jump distance
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -level_depth / 2f,
                        controller.ledgeDynamicJumpDistance * ledgeDynamicJumpDistanceFactor),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                // Long jump distance
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -level_depth / 2f,
                        controller.ledgeLongJumpDistance * ledgeLongJumpDistanceFactor),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                // Run long jump distance
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -level_depth / 2f,
                        controller.ledgeRunLongJumpDistance * ledgeRunLongJumpDistanceFactor),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);
            }

            // GRAB ANCHOR FROM FALL  (as I fall and cross it vertically)
            if (drawGrabFromFall) {
                Gizmos.color = new Color(0.0f, 0.0f, 1.0f, grabFromFallAlpha);

                // The blue box spans from min to max below the edge and horiz_dist outward; max is
                // expected to be larger than min, or the side panel gets a negative height.
                float vert_dist_min = controller.vertDistToGrabFromFallMin;
                float vert_dist_max = controller.vertDistToGrabFromFallMax;
                float horiz_dist = controller.horizDistToGrabFromFall;

                Vector3 scale = new Vector3(planeSize / 2f, planeWidth, horiz_dist);

                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -vert_dist_min - planeWidth / 2f, horiz_dist / 2f),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -vert_dist_max - planeWidth / 2f, horiz_dist / 2f),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);

                // For a min of 0.5 and a max of 1.5 the side panel is 1 unit tall, centered 1 unit
                // below the edge.
                float vert_dist = vert_dist_max - vert_dist_min;
                scale = new Vector3(planeSize / 2f, vert_dist, planeWidth);

                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, -vert_dist_min - vert_dist / 2f, horiz_dist),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);
            }

            // DISTANCE TO FALL FROM LEDGE
            if (drawGoDownDistance) {
                Gizmos.color = new Color(0.0f, 1.0f, 1.0f, goDownDistanceAlpha);
                Vector3 scale = new Vector3(planeSize, planeSize / 10f, planeWidth);
                // Drawn behind the edge, at negative Z, over the ledge top, where stepping down
                // begins.
                Gizmos.matrix = trans_mat * Matrix4x4.TRS(
                    new Vector3(0.0f, 0.0f, -controller.ledgeGoDownDistance),
                    Quaternion.identity, plane_scale);
                Gizmos.DrawCube(plane_pos, scale);
            }
        }
    }
}
