/*
 * Scales the range by 0.9, then sets a global shader vector: the squared range, and twice the
 * range times the fade length.
 */
using UnityEngine;

namespace CTI
{
	public static class CTI_Utils
	{
		public static void SetTranslucentLightingFade(float TranslucentLightingRange, float FadeLengthFactor)
		{
			TranslucentLightingRange *= 0.9f;
			float FadeLength = TranslucentLightingRange * FadeLengthFactor;
			Shader.SetGlobalVector("_CTI_TransFade", new Vector2(TranslucentLightingRange * TranslucentLightingRange, FadeLength * FadeLength * (TranslucentLightingRange / FadeLength * 2f)));
		}
	}
}
