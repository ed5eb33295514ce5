// Stand-in for Unity Vivox's option, property and enum types (Unity.Services.Vivox), written for this project.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Vivox
{
    public enum ChatCapability
    {
        TextOnly,
        AudioOnly,
        TextAndAudio,
    }

    public enum TransmissionMode
    {
        None,
        Single,
        All,
    }

    public enum AudioFadeModel
    {
        None,
        InverseByDistance,
        LinearByDistance,
        ExponentialByDistance,
    }

    public class Channel3DProperties
    {
        public int AudibleDistance { get; }
        public int ConversationalDistance { get; }
        public float AudioFadeIntensityByDistance { get; }
        public AudioFadeModel AudioFadeModel { get; }

        public Channel3DProperties(int audibleDistance = 32, int conversationalDistance = 1, float audioFadeIntensityByDistanceaudio = 1.0f,
            AudioFadeModel audioFadeModel = AudioFadeModel.InverseByDistance)
        {
            AudibleDistance = audibleDistance;
            ConversationalDistance = conversationalDistance;
            AudioFadeIntensityByDistance = audioFadeIntensityByDistanceaudio;
            AudioFadeModel = audioFadeModel;
        }
    }

    public class LoginOptions
    {
        public string PlayerId { get; set; }
        public string DisplayName { get; set; }
    }

    public class VivoxConfigurationOptions
    {
        public bool EnableDtx { get; set; }
    }

    public interface IVivoxTokenProvider
    {
        Task<string> GetTokenAsync(string issuer = null, TimeSpan? expiration = null, string targetUserUri = null, string action = null,
            string channelUri = null, string fromUserUri = null, string realm = null);
    }

    public static class InitializationOptionsExtensions
    {
        public static InitializationOptions SetVivoxCredentials(this InitializationOptions self, string server, string domain, string issuer, string tokenKey = "")
        {
            return self.SetOption("vivox.server", server)
                .SetOption("vivox.domain", domain)
                .SetOption("vivox.issuer", issuer)
                .SetOption("vivox.token", tokenKey);
        }
    }
}
