// Stand-in for Unity's UnityEngine.Matrix4x4 (engine core), written for this project.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity declares these fields column by column (m00, m10, m20, m30, m01, ...), while this stub
    /// declares them row by row, so its field order and memory layout differ from Unity's.
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
        // Row-column named elements, as Unity's.
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f);
            Vector3 y = q * new Vector3(0f, s.y, 0f);
            Vector3 z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m01 = y.x, m02 = z.x, m03 = pos.x,
                m10 = x.y, m11 = y.y, m12 = z.y, m13 = pos.y,
                m20 = x.z, m21 = y.z, m22 = z.z, m23 = pos.z,
                m33 = 1f
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] l = a.ToArray(), r = b.ToArray(), o = new float[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += l[i * 4 + k] * r[k * 4 + j];
                    }
                    o[i * 4 + j] = sum;
                }
            }
            return new Matrix4x4
            {
                m00 = o[0], m01 = o[1], m02 = o[2], m03 = o[3],
                m10 = o[4], m11 = o[5], m12 = o[6], m13 = o[7],
                m20 = o[8], m21 = o[9], m22 = o[10], m23 = o[11],
                m30 = o[12], m31 = o[13], m32 = o[14], m33 = o[15]
            };
        }

        float[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
    }
}
