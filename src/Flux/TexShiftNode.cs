/*
 * Copies scroll speeds from its float input ports into a TexShift, where U and V feed the X and Y
 * speeds of the base, detail and emission layers. Each port pushes its value as soon as it
 * changes, and Set pushes all six at once.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Texshift", "Components", "1 0.82 0.026")]
	public class TexShiftNode : Node
	{
		public TexShiftNode() : base() {}
		
		public TexShift texShift;

		[InputCommandPort("Set", "OnSet")]
		private CommandPort set;
		
		[InputDataPort("SpeedU", "OnSpeedU")]
		private DataPort<float>  speedU;
		
		[InputDataPort("SpeedV", "OnSpeedV")]
		private DataPort<float> speedV;
		
		
		[InputDataPort("DetailSpeedU", "OnDetailSpeedU")]
		private DataPort<float>  detailSpeedU;
		
		[InputDataPort("DetailSpeedV", "OnDetailSpeedV")]
		private DataPort<float> detailSpeedV;
		
		[InputDataPort("EmissionSpeedU", "OnEmissionSpeedU")]
		private DataPort<float>  emissionSpeedU;
		
		[InputDataPort("EmissionSpeedV", "OnEmissionSpeedV")]
		private DataPort<float> emissionSpeedV;
		
		protected override void _Reset()
		{
		}
		
		private void OnSet()
		{	
			OnSpeedU();
			OnSpeedV();
			OnDetailSpeedU();
			OnDetailSpeedV();	
			OnEmissionSpeedU();
			OnEmissionSpeedV();
		}
		
		private void OnSpeedU()
		{
			// An unconnected port or a missing TexShift leaves that speed untouched, so only wired
			// speeds are ever overridden.
			if (speedU.Connected && texShift)	
			{
				texShift.scrollSpeedX = speedU.Value;		
			}			
		}
		
		private void OnSpeedV()
		{
			if (speedV.Connected && texShift)	
			{
				texShift.scrollSpeedY = speedV.Value;		
			}		
		}
		
		private void OnDetailSpeedU()
		{
			if (detailSpeedU.Connected && texShift)	
			{
				texShift.detailScrollSpeedX = detailSpeedU.Value;					
			}			
		}
		
		private void OnDetailSpeedV()
		{
			if (detailSpeedV.Connected && texShift)	
			{
				texShift.detailScrollSpeedY = detailSpeedV.Value;					
			}			
		}
		
		private void OnEmissionSpeedU()
		{
			if (emissionSpeedU.Connected && texShift)	
			{
				texShift.emissionScrollSpeedX = emissionSpeedU.Value;					
			}	
		}
		
		private void OnEmissionSpeedV()
		{
			if (emissionSpeedV.Connected && texShift)	
			{
				texShift.emissionScrollSpeedY = emissionSpeedV.Value;					
			}	
		}
	}
}
