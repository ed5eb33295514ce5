/*
 * Runs before the first scene loads. It makes MessagePack's default options use the shared
 * StaticCompositeResolver, trying the MagicOnion tuple resolver before StandardResolver.
 */
using MagicOnion;
using MessagePack;
using MessagePack.Resolvers;
using UnityEngine;

using DralaZo.Location;


public static class MagicOnionInitializer
{
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Initialize()
    {
        // 1. まず自動生成されたResolver（MagicOnion用）をありったけ前に出します
        // 2. その後に標準のリゾルバ（DynamicObjectResolverなど）を登録します
        StaticCompositeResolver.Instance.Register(
            MagicOnionGeneratedClientInitializer.Resolver,
            StandardResolver.Instance // 念のため残しておくと安全です
        );

        // Keeps the current default's other settings and replaces only the resolver.
        MessagePackSerializer.DefaultOptions =
            MessagePackSerializer.DefaultOptions.WithResolver(StaticCompositeResolver.Instance);
    }


}
