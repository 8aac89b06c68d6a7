/*
 * Sets the isWater flag of the SurfaceProperties found for the object on the Surface port when Set
 * arrives.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set Water Surface", "Components", "1 0.82 0.026")]
	public class SetWaterSurface : Node
	{					
		public SetWaterSurface() : base() {}
		
		[InputDataPort("Surface", "OnSurface")]
		private GameObjectPort surface;	
			
		[InputCommandPort("Set", "OnSet")]
		private CommandPort set;
		
		private SurfaceProperties _surface;

		public bool isWater = true;
		
		protected override void _Reset()
		{
			_surface = null;
		}
		
		private void OnSurface()
		{
			if (surface.Value)					
				_surface = SurfaceProperties.GetComponent(surface.Value);				
		}
		
		private void OnSet()
		{
			// The surface is looked up on each Surface port change, or here after a reset has
			// cleared it; when none is found, Set does nothing.
			if (!_surface) 
				OnSurface();
			
			
			if (_surface)
				_surface.isWater = isWater;
		}	
	}
}
