/*
 * Static helpers for humanoid avatars, audio levels and encrypted VRM data. Animator bones give a
 * head position, head rotation and an estimated height, and each falls back to a neutral value
 * when the model is not a humanoid. Two coroutines ease a transform toward a target over a fixed
 * 100 frames. A converter maps a 0–100 slider to decibels. Decrypt opens AES-256-GCM data with a
 * key that GetEncryptionKey reads from an environment variable.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;       // AesEngine用
using Org.BouncyCastle.Crypto.Modes;         // GcmBlockCipher用
using Org.BouncyCastle.Crypto.Parameters;    // AeadParameters, KeyParameter用
using Org.BouncyCastle.Crypto;               // CryptoException用
using UnityEngine;
using UnityEngine.AI;

public class ZalvinorUtil
{
    public static Vector3 GetHeadPosition(GameObject avatarObj)
    {
        // GameObjectからAnimatorコンポーネントを取得
        Animator animator = avatarObj.GetComponent<Animator>();

        // ヒューマノイドの場合のみ取得
        if (animator == null || !animator.isHuman)
        {
            Debug.LogWarning("Animatorが見つからないか、Humanoidとしてセットアップされていません。");
            return Vector3.zero;
        }

        // The head bone is read before the eye check but is used only when either eye bone is
        // missing; with both eyes present the result is their midpoint.
        Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
        Transform left = animator.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform right = animator.GetBoneTransform(HumanBodyBones.RightEye);
        if (left == null || right == null)
        {
            // 目のボーンがない場合は頭のボーン位置を返す
            return head.position;
        }
        // 両目の中間位置を返す
        return (left.position + right.position) * 0.5f;
    }
    public static Quaternion GetHeadRotation(GameObject avatarObj)
    {
        // GameObjectからAnimatorコンポーネントを取得
        Animator animator = avatarObj.GetComponent<Animator>();

        // ヒューマノイドの場合のみ取得
        if (animator == null || !animator.isHuman)
        {
            Debug.LogWarning("Animatorが見つからないか、Humanoidとしてセットアップされていません。");
            return Quaternion.identity;
        }

        Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
        return head.rotation;
    }

    public static float GetAvatarHeight(GameObject avatarObj)
    {
        Animator animator = avatarObj.GetComponent<Animator>();
        if (animator == null || !animator.isHuman)
        {
            Debug.LogWarning("Animatorが見つからないか、Humanoidとしてセットアップされていません。");
            return 0f;
        }

        // 1. 各ボーンのTransformを取得
        Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
        Transform left = animator.GetBoneTransform(HumanBodyBones.LeftEye);
        Transform right = animator.GetBoneTransform(HumanBodyBones.RightEye);
        Transform leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
        Transform rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);

        // 取得できなかった場合のエラー処理
        if (head == null || leftFoot == null || rightFoot == null)
        {
            Debug.LogWarning("必要なボーン（Head/Feet）が取得できませんでした。");
            return 0f;
        }

        // 2. 位置情報の取得（Y座標を使用）
        // 世界における絶対的な高さの差を算出
        float feetY = (leftFoot.position.y + rightFoot.position.y) * 0.5f;
        // Worked example: feet at y 0.05 and 0.05 average to 0.05, and eyes at 1.50 give headY
        // 1.60, so the result is 1.55 + 0.4 = 1.95. Without eye bones, the head bone's y plus 0.12
        // is used instead.
        float headY = head.position.y;
        if (left != null && right != null)
        {
            headY = (left.position.y + right.position.y) * 0.5f + 0.1f;
        }
        else
        {
            headY += 0.12f;
        }

        // 3. 身長（頭頂までの高さ）の算出
        return Mathf.Abs(headY - feetY) + 0.4f;//ちょい曖昧なので適当に足す。
    }

    /// <summary>
    /// Coroutine for StartCoroutine. For 100 frames it moves the Animator's transform by
    /// Time.deltaTime * speed of the remaining gap, then snaps the agent's transform onto the
    /// target. At 60 fps with speed 5, each step covers about 8% of the gap, leaving roughly 0.02%
    /// after 100 frames.
    /// </summary>
    public static IEnumerator TargetPosition(Animator animetor, NavMeshAgent agent, Vector3 position, float speed)
    {
        for (int i = 0; i < 100; i++)
        {
            animetor.transform.position = Vector3.Lerp(animetor.transform.position, position, Time.deltaTime * speed);
            yield return null;
        }

        agent.transform.position = position;
    }

    /// <summary>
    /// Same 100-frame easing for rotation using Quaternion.Slerp, which clamps its fraction at 1.
    /// The final assignment puts the Animator's transform exactly on the target.
    /// </summary>
    public static IEnumerator TargetRotate(Animator animetor, NavMeshAgent agent, Quaternion rotation, float speed)
    {
        for (int i = 0; i < 100; i++)
        {
            animetor.transform.rotation = Quaternion.Slerp(animetor.transform.rotation, rotation, Time.deltaTime * speed);
            yield return null;
        }

        animetor.transform.rotation = rotation;
    }

    /// <summary>
    /// Interpolates linearly in amplitude, not in dB. With minDb -80 and maxDb 0, minGain is 0.0001
    /// and maxGain is 1, and a slider of 50 gives gain 0.50005, about -6.02 dB. Values above 100
    /// give maxDb because Mathf.Lerp clamps its fraction.
    /// </summary>
    public static float GetGainDb(float minDb, float maxDb, float sliderValue)
    {
        // 0の場合は無音（-80dB）を返す
        if (sliderValue <= 0)
        {
            // Zero or negative input skips the curve and returns -80 dB, whatever minDb is.
            return -80f;
        }

        float normalizedValue = sliderValue / 100f;

        // 線形ゲイン（0.0 ～ 1.0）に変換
        // FMODのdBは20 * log10(value) なので、その逆を計算
        float minGain = Mathf.Pow(10, minDb / 20f); // minGainはログ計算のために0にはできない
        float maxGain = Mathf.Pow(10, maxDb / 20f);

        // 線形補間
        float gain = Mathf.Lerp(minGain, maxGain, normalizedValue);

        // 0以下にならないようにガード
        if (gain <= 0)
        {
            return -80f;
        }

        // ゲイン値から dB に戻す: 20 * log10(gain)
        return Mathf.Log10(gain) * 20f;
    }

    /// <summary>
    /// VRMファイルを復号
    /// </summary>
    /// <param name="encryptedData">暗号化されたデータ</param>
    /// <param name="key">復号キー</param>
    /// <returns></returns>
    /// <exception cref="CryptographicException"></exception>
    public static byte[] Decrypt(byte[] encryptedData, byte[] key)
    {
        // 入力データのバリデーション
        if (key == null || key.Length != 32)
        {
            throw new ArgumentException("AES-256のキーは32バイト必要です。");
        }
        // 28 bytes is the smallest accepted input: a 12-byte nonce plus a 16-byte tag around an
        // empty ciphertext.
        if (encryptedData == null || encryptedData.Length < 28)
        {
            throw new ArgumentException("暗号化データが不正です。");
        }

        // データレイアウトの分割
        // Nonce (12byte) + Ciphertext(N) + AuthTag(16)
        byte[] nonce = new byte[12];
        Buffer.BlockCopy(encryptedData, 0, nonce, 0, 12);

        int totalLength = encryptedData.Length;
        // For a 100-byte input the nonce takes 12 bytes, the remaining 88 go to the cipher, and
        // GetOutputSize reports 72 plaintext bytes once the 16-byte tag is left out.
        int cipertextLength = totalLength - 12; // BouncyCastleの仕様上、暗号文とタグを結合した配列をDoFinalに渡します。
                                               // ここではNonceを除いた配列を作成します。

        byte[] cipherTextAndTag = new byte[cipertextLength];
        Buffer.BlockCopy(encryptedData, 12, cipherTextAndTag, 0, cipertextLength);

        // BouncyCastleによる復号処理
        try
        {
            // AES-GCMの初期化
            var cipher = new GcmBlockCipher(new AesEngine());

            // パラメータ設定: キー、タグ長(128bit = 16byte)、Nonce
            var parameters = new AeadParameters(new KeyParameter(key), 128, nonce);

            cipher.Init(false, parameters); // false = 復号モード

            // 復号実行
            byte[] plainBytes = new byte[cipher.GetOutputSize(cipertextLength)];
            // ProcessBytes may hold back trailing bytes as the possible tag, so len can be smaller
            // than the output size. DoFinal writes the rest from offset len and throws if the tag
            // does not match.
            int len = cipher.ProcessBytes(cipherTextAndTag, 0, cipertextLength, plainBytes, 0);

            // タグの検証を含めて復号を確定
            cipher.DoFinal(plainBytes, len);

            return plainBytes;
        }
        catch (Exception exception)
        {
            // タグ不一致などのエラー
            throw new CryptographicException("復号または認証タグの検証に失敗しました。", exception);
        }
    }

    /// <summary>
    /// VRMファイルの復号キーを取得
    /// </summary>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public static byte[] GetEncryptionKey()
    {
        // The decoded key must be exactly 32 bytes. Text that is not valid Base64 makes
        // Convert.FromBase64String throw a FormatException, and any other length throws an
        // InvalidOperationException.
        string base64Key = Environment.GetEnvironmentVariable("VRM_ENCRYPTION_KEY_BASE64") ?? "";
        byte[] keyBytes = Convert.FromBase64String(base64Key);

        if (keyBytes.Length != 32)
        {
            throw new InvalidOperationException("VrmEncryptionKeyは32バイトである必要があります。");
        }
        return keyBytes;
    }
}
