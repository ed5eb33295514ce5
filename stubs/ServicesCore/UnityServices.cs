// Stand-in for Unity Services Core (Unity.Services.Core): UnityServices, its state and InitializationOptions,
// written for this project. Initialization has no remote part here: it records the options and the state.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized,
    }

    public class InitializationOptions
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public InitializationOptions SetOption(string key, string value)
        {
            Values[key] = value;
            return this;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        internal static InitializationOptions Options { get; private set; }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
