/*
 * On its Set input, writes agentTag to EnvManager.Instance.EnvAgentTag, or "PlayerTrigger" when
 * the field is empty.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Env Agent Tag","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class EnvAgentTagNode : Node
    {
		public string	agentTag;

        [InputCommandPort("Set", "SetTag")]
        private CommandPort		set;

		protected override void _Reset()
		{
		}

		private void SetTag()
		{
			if (agentTag.Length != 0)
				EnvManager.Instance.EnvAgentTag = agentTag;
			else
				EnvManager.Instance.EnvAgentTag = "PlayerTrigger";
		}
	}
}
