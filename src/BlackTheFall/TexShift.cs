using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// Scrolls the main, detail and emission textures of its renderer's material at the set
	/// speeds, in texture widths per second.
	/// </summary>
	public class TexShift : MonoBehaviour
	{
		public float scrollSpeedX;
		public float scrollSpeedY;
		public float detailScrollSpeedX;
		public float detailScrollSpeedY;
		public float emissionScrollSpeedX;
		public float emissionScrollSpeedY;

		private Material _material;
		private Vector2 _offset;
		private Vector2 _detailOffset;
		private Vector2 _emissionOffset;

		void Start()
		{
			Renderer rend = GetComponent<Renderer>();
			if (rend != null)
				_material = rend.material;
		}

		void Update()
		{
			if (_material == null)
				return;

			float dt = Time.deltaTime;
			// Offsets wrap at 1 so they keep their precision over a long play.
			_offset = _Wrap(_offset + new Vector2(scrollSpeedX, scrollSpeedY) * dt);
			_detailOffset = _Wrap(_detailOffset + new Vector2(detailScrollSpeedX, detailScrollSpeedY) * dt);
			_emissionOffset = _Wrap(_emissionOffset + new Vector2(emissionScrollSpeedX, emissionScrollSpeedY) * dt);

			_material.SetTextureOffset("_MainTex", _offset);
			_material.SetTextureOffset("_DetailAlbedoMap", _detailOffset);
			_material.SetTextureOffset("_EmissionMap", _emissionOffset);
		}

		static Vector2 _Wrap(Vector2 v)
		{
			return new Vector2(Mathf.Repeat(v.x, 1f), Mathf.Repeat(v.y, 1f));
		}
	}
}
