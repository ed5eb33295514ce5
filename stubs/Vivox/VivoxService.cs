// Stand-in for Unity Vivox's VivoxService and IVivoxService (Unity.Services.Vivox), written for this project.
// Login and joins take tokens from the game's token provider and check that they name this user and channel;
// a joined channel holds the self participant only. Device state and transmission are kept as set; the
// microphone's energy (SetMicrophoneEnergy) reaches the self participant of each transmitting channel while
// the input is unmuted, delivered on the next frame as the SDK's events are.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Vivox
{
    public interface IVivoxService
    {
        bool IsLoggedIn { get; }
        string SignedInPlayerId { get; }
        ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        bool IsInputDeviceMuted { get; }
        int InputDeviceVolume { get; }
        int OutputDeviceVolume { get; }
        ReadOnlyCollection<string> TransmittingChannels { get; }

        event Action<VivoxParticipant> ParticipantAddedToChannel;
        event Action<VivoxParticipant> ParticipantRemovedFromChannel;
        event Action<string> ChannelLeft;

        void SetTokenProvider(IVivoxTokenProvider tokenProvider);
        Task InitializeAsync(VivoxConfigurationOptions options = null);
        Task LoginAsync(LoginOptions options = null);
        Task LogoutAsync();
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability);
        Task JoinPositionalChannelAsync(string channelName, ChatCapability chatCapability, Channel3DProperties positionalChannelProperties);
        Task LeaveAllChannelsAsync();
        Task SetChannelTransmissionModeAsync(TransmissionMode transmissionMode, string channelName = null);
        void Set3DPosition(GameObject participantObject, string channelName, bool allowPanning = true);
        void MuteInputDevice();
        void UnmuteInputDevice();
        void SetInputDeviceVolume(int value);
        void SetOutputDeviceVolume(int value);
    }

    public static class VivoxService
    {
        static readonly Service service = new Service();

        public static IVivoxService Instance => service;

        // Stand-in only: the energy (0 to 1) the microphone hears (the Player's `mic LEVEL`).
        public static void SetMicrophoneEnergy(double level) => service.SetMicrophoneEnergy(level);

        // Stand-in only: a joined positional channel's last 3D position; null for a group or unjoined channel.
        public static Vector3? Position3D(string channelName) =>
            service.channels.TryGetValue(channelName, out var channel) && channel.Properties != null ? channel.Position : null;

        class Channel
        {
            public readonly List<VivoxParticipant> Participants = new List<VivoxParticipant>();
            public Channel3DProperties Properties;
            public Vector3 Position;
        }

        class Service : IVivoxService
        {
            IVivoxTokenProvider tokenProvider;
            string issuer, domain, userUri;
            double microphoneEnergy;
            bool energyPending;
            TransmissionMode transmissionMode = TransmissionMode.Single;
            string transmissionChannel;
            internal readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();

            public bool IsLoggedIn { get; private set; }
            public string SignedInPlayerId { get; private set; }
            public bool IsInputDeviceMuted { get; private set; }
            public int InputDeviceVolume { get; private set; }
            public int OutputDeviceVolume { get; private set; }

            public ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels =>
                new ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>>(channels.ToDictionary(c => c.Key, c => c.Value.Participants.AsReadOnly()));

            public ReadOnlyCollection<string> TransmittingChannels => channels.Keys
                .Where(name => transmissionMode == TransmissionMode.All || transmissionMode == TransmissionMode.Single && name == transmissionChannel)
                .ToList().AsReadOnly();

            public event Action<VivoxParticipant> ParticipantAddedToChannel;
            public event Action<VivoxParticipant> ParticipantRemovedFromChannel;
            public event Action<string> ChannelLeft;

            public void SetTokenProvider(IVivoxTokenProvider tokenProvider)
            {
                this.tokenProvider = tokenProvider;
            }

            // The credentials come from the services' initialization options (SetVivoxCredentials).
            public Task InitializeAsync(VivoxConfigurationOptions options = null)
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    throw new InvalidOperationException("Unity Services must be initialized before Vivox.");
                }
                // The options argument is never read in this stub, whereas the SDK applies its
                // settings, such as EnableDtx.
                UnityServices.Options.Values.TryGetValue("vivox.issuer", out var i);
                UnityServices.Options.Values.TryGetValue("vivox.domain", out var d);
                issuer = (string)i;
                domain = (string)d;
                return Task.CompletedTask;
            }

            /// <summary>
            /// LoginOptions.DisplayName is not used in this stub, whereas the SDK sends it on login
            /// as the user's display name.
            /// </summary>
            public async Task LoginAsync(LoginOptions options = null)
            {
                if (issuer == null || tokenProvider == null)
                {
                    throw new InvalidOperationException("Vivox is not initialized with credentials and a token provider.");
                }
                string uri = $"sip:.{issuer}.{options?.PlayerId}.@{domain}";
                await GetTokenAsync("login", uri, null);
                userUri = uri;
                SignedInPlayerId = options?.PlayerId;
                IsLoggedIn = true;
            }

            public async Task LogoutAsync()
            {
                await LeaveAllChannelsAsync();
                IsLoggedIn = false;
                SignedInPlayerId = null;
                userUri = null;
            }

            public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
            {
                return JoinAsync(channelName, chatCapability, null, $"sip:confctl-g-{issuer}.{channelName}@{domain}");
            }

            public Task JoinPositionalChannelAsync(string channelName, ChatCapability chatCapability, Channel3DProperties p)
            {
                string fade = p.AudioFadeIntensityByDistance.ToString("0.000", CultureInfo.InvariantCulture);
                string uri = $"sip:confctl-d-{issuer}.{channelName}!p-{p.AudibleDistance}-{p.ConversationalDistance}-{fade}-{(int)p.AudioFadeModel}@{domain}";
                return JoinAsync(channelName, chatCapability, p, uri);
            }

            async Task JoinAsync(string channelName, ChatCapability chatCapability, Channel3DProperties properties, string channelUri)
            {
                if (!IsLoggedIn)
                {
                    throw new InvalidOperationException("Log in to Vivox before joining a channel.");
                }
                if (channels.ContainsKey(channelName))
                {
                    throw new InvalidOperationException($"Already in channel {channelName}.");
                }
                await GetTokenAsync("join", userUri, channelUri);
                var channel = new Channel { Properties = properties };
                var self = new VivoxParticipant(SignedInPlayerId, channelName, true) { IsInAudio = chatCapability != ChatCapability.TextOnly };
                channel.Participants.Add(self);
                channels.Add(channelName, channel);
                // Joining switches the transmission into the new channel, as the SDK does by default.
                if (transmissionMode == TransmissionMode.Single)
                {
                    transmissionChannel = channelName;
                }
                ParticipantAddedToChannel?.Invoke(self);
                DeliverEnergy();
            }

            // Asks the provider for a token and checks that it grants this action to this user (and channel).
            async Task GetTokenAsync(string action, string fromUri, string channelUri)
            {
                string token = await tokenProvider.GetTokenAsync(issuer, TimeSpan.FromSeconds(90), null, action, channelUri, fromUri, null);
                string[] parts = token?.Split('.') ?? Array.Empty<string>();
                bool valid = false;
                if (parts.Length == 3)
                {
                    try
                    {
                        var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement;
                        // The SDK hands the token to the Vivox server to check; this stub checks
                        // the claims itself. For a login, channelUri is null, so the "t" claim
                        // must be missing or JSON null, because Claim returns null for both.
                        valid = Claim(claims, "vxa") == action && Claim(claims, "f") == fromUri && Claim(claims, "t") == channelUri
                            && claims.TryGetProperty("exp", out var exp) && exp.GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    }
                    catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
                    {
                    }
                }
                if (!valid)
                {
                    throw new InvalidOperationException($"Vivox {action} refused: invalid access token.");
                }
            }

            static string Claim(JsonElement claims, string name) => claims.TryGetProperty(name, out var value) ? value.GetString() : null;

            public Task LeaveAllChannelsAsync()
            {
                foreach (var name in channels.Keys.ToList())
                {
                    var channel = channels[name];
                    channels.Remove(name);
                    foreach (var participant in channel.Participants)
                    {
                        ParticipantRemovedFromChannel?.Invoke(participant);
                    }
                    ChannelLeft?.Invoke(name);
                }
                return Task.CompletedTask;
            }

            // Single: speak into that channel only; All: into every joined channel; None: into none.
            public Task SetChannelTransmissionModeAsync(TransmissionMode transmissionMode, string channelName = null)
            {
                this.transmissionMode = transmissionMode;
                transmissionChannel = channelName;
                DeliverEnergy();
                return Task.CompletedTask;
            }

            public void Set3DPosition(GameObject participantObject, string channelName, bool allowPanning = true)
            {
                if (!channels.TryGetValue(channelName, out var channel) || channel.Properties == null)
                {
                    throw new InvalidOperationException($"{channelName} is not a joined positional channel.");
                }
                // Only the position is kept: allowPanning and the object's rotation are ignored,
                // whereas the SDK also takes the listener's and speaker's orientation from the
                // transform.
                channel.Position = participantObject.transform.position;
            }

            public void MuteInputDevice()
            {
                IsInputDeviceMuted = true;
                DeliverEnergy();
            }

            public void UnmuteInputDevice()
            {
                IsInputDeviceMuted = false;
                DeliverEnergy();
            }

            public void SetInputDeviceVolume(int value)
            {
                InputDeviceVolume = value;
            }

            public void SetOutputDeviceVolume(int value)
            {
                OutputDeviceVolume = value;
            }

            internal void SetMicrophoneEnergy(double level)
            {
                microphoneEnergy = Math.Clamp(level, 0, 1);
                DeliverEnergy();
            }

            // The self participants' energy is brought up to date on the next frame (once however often asked).
            void DeliverEnergy()
            {
                var context = SynchronizationContext.Current;
                if (context == null)
                {
                    ApplyEnergy();
                }
                else if (!energyPending)
                {
                    energyPending = true;
                    context.Post(_ => ApplyEnergy(), null);
                }
            }

            void ApplyEnergy()
            {
                energyPending = false;
                var transmitting = TransmittingChannels;
                foreach (var (name, channel) in channels.ToList())
                {
                    foreach (var participant in channel.Participants.Where(p => p.IsSelf))
                    {
                        bool heard = !IsInputDeviceMuted && participant.IsInAudio && transmitting.Contains(name);
                        participant.SetAudioEnergy(heard ? microphoneEnergy : 0);
                    }
                }
            }
        }
    }
}
