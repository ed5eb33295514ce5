/*
 * Before the first scene loads, registers DynamicGenericResolver and then StandardResolver into
 * the same StaticCompositeResolver that MagicOnionInitializer uses. It then rebuilds the default
 * options from Standard with that resolver.
 */
using MessagePack;
using MessagePack.Resolvers;
using UnityEngine;

using DralaZo.Location;

public static class MessagePackInitializer
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        StaticCompositeResolver.Instance.Register(
            // ① 第1候補：動的生成
            DynamicGenericResolver.Instance,

            // ② 第2候補：システム標準
            StandardResolver.Instance
        );

        // デフォルトのオプションを Standard に設定
        MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard.WithResolver(StaticCompositeResolver.Instance);
        Debug.Log("MessagePack の初期化が完了しました。");
    }
}
