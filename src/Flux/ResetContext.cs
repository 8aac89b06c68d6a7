using System.Collections.Generic;

namespace Flux
{
	/// <summary>Provides data about a graph reset context.</summary>
    /// <remarks>Graph reset contexts can be used to group graphs together to be reset in a unified manner.</remarks>
    /// <remarks>If one node is triggered in a reset context its reset code will be called on all other nodes.</remarks>
    /// <seealso cref="ResetNode" />
	public class ResetContext
	{
		/// <summary>
		/// When set, Run skips the resets and only raises OnResetEvent.
		/// </summary>
		public bool skipGraphReset = false;
		public List<Graph> graphs = new List<Graph>();


        #region ResetContext Events

        public delegate void Reset(ResetContext context, object data);
        public event Reset OnResetEvent;

        #endregion



        
        #region Methods

        /// <summary>Recursively resets all graphs, well resets all nodes in these graphs, within the context.  Then calls the reset event with given data</summary>
        /// <param name="data">The optional data sent with the event.</param>
        public virtual void Run(object data)
		{
			if (!skipGraphReset)
			{
				// Every graph finishes PREPARE before any graph runs RUN, so cross-graph pulls
				// during RUN see reset port data.
				foreach (Graph graph in graphs)
				{
					graph.PerformReset(RESET_STAGE.PREPARE);
				}
				
				foreach (Graph graph in graphs)
				{
					graph.PerformReset(RESET_STAGE.RUN);
				}
			}
			
			if (OnResetEvent != null) { OnResetEvent(this, data); }
        }
        #endregion
    }
}
