/*
 * Flux graph node that, on Set, moves the player controller onto another spline. It can optionally
 * place the player at a transform's position, warp the camera and force a facing direction.
 * Nothing happens without both a spline and a player controller.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Change cam spline",
					 "Animation",
					 "1 0.52 0.8",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class ChangeCamSplineNode : Node
	{
		[InputCommandPort("Set", "OnSet")]
		CommandPort set;
		public Spline spline;
		public Transform transform;
		public bool cameraWarp;
		public bool faceLeft;
		public bool faceRight;

		#region implemented abstract members of Node
		
		protected override void _Reset ()
		{
		}
		
		#endregion
		
		private void OnSet()
		{
			if(spline && GameManager.Instance.PlayerController)
			{
				// -1 is passed when no transform is given. Otherwise the closest-point parameter
				// is multiplied by spline.Length, so 0.25 on a spline of Length 40 gives 10.
				float param = -1.0f;
				if(transform)
				{
					param = spline.GetClosestPointParam(transform.position) * spline.Length;
				}
				BlackTheFall.GameManager.Instance.PlayerController.ChangeCurrentSpline(spline, param);
				
				if(transform)
				{
					BlackTheFall.GameManager.Instance.PlayerController.SetCharPos(transform.position);
				}

				if(cameraWarp && GameManager.Instance.PlayerCamera)
				{
					GameManager.Instance.PlayerCamera.ActivateTeleport();
				}

				// faceRight wins when both flags are set. The facing changes only if it currently
				// points the other way (-1 becomes 1, and 1 becomes -1).
				if(faceRight)
				{
					if(BlackTheFall.GameManager.Instance.PlayerController.FacingDirection == -1)
					{
						BlackTheFall.GameManager.Instance.PlayerController.SetFacingDirection(1);
					}
				}
				else if(faceLeft)
				{
					if(BlackTheFall.GameManager.Instance.PlayerController.FacingDirection == 1)
					{
						BlackTheFall.GameManager.Instance.PlayerController.SetFacingDirection(-1);
					}
				}
			}
		}
	}
}
