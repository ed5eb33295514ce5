// Stand-in for Unity Vivox's VivoxService and IVivoxService (Unity.Services.Vivox), written for this project.
// Device state (mute, volumes) and the transmitting channel are kept as set; login, joins and positional
// audio belong to a later issue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Vivox
{
    public interface IVivoxService
    {
        bool IsLoggedIn { get; }
        bool IsInputDeviceMuted { get; }
        int InputDeviceVolume { get; }
        int OutputDeviceVolume { get; }
        IReadOnlyCollection<string> TransmittingChannels { get; }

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
        public static IVivoxService Instance { get; } = new Service();

        class Service : IVivoxService
        {
            IVivoxTokenProvider tokenProvider;
            VivoxConfigurationOptions configuration;
            // Joined channels by name with their participants.
            readonly Dictionary<string, List<VivoxParticipant>> channels = new Dictionary<string, List<VivoxParticipant>>();
            List<string> transmitting = new List<string>();

            public bool IsLoggedIn { get; private set; }
            public bool IsInputDeviceMuted { get; private set; }
            public int InputDeviceVolume { get; private set; }
            public int OutputDeviceVolume { get; private set; }
            public IReadOnlyCollection<string> TransmittingChannels => transmitting;

            public event Action<VivoxParticipant> ParticipantAddedToChannel;
            public event Action<VivoxParticipant> ParticipantRemovedFromChannel;
            public event Action<string> ChannelLeft;

            public void SetTokenProvider(IVivoxTokenProvider tokenProvider)
            {
                this.tokenProvider = tokenProvider;
            }

            public Task InitializeAsync(VivoxConfigurationOptions options = null)
            {
                configuration = options ?? new VivoxConfigurationOptions();
                return Task.CompletedTask;
            }

            public Task LoginAsync(LoginOptions options = null)
            {
                throw new NotSupportedException();
            }

            public async Task LogoutAsync()
            {
                await LeaveAllChannelsAsync();
                IsLoggedIn = false;
            }

            public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
            {
                throw new NotSupportedException();
            }

            public Task JoinPositionalChannelAsync(string channelName, ChatCapability chatCapability, Channel3DProperties positionalChannelProperties)
            {
                throw new NotSupportedException();
            }

            public Task LeaveAllChannelsAsync()
            {
                foreach (var name in channels.Keys.ToList())
                {
                    foreach (var participant in channels[name])
                    {
                        ParticipantRemovedFromChannel?.Invoke(participant);
                    }
                    channels.Remove(name);
                    transmitting.Remove(name);
                    ChannelLeft?.Invoke(name);
                }
                return Task.CompletedTask;
            }

            // Single: speak into that channel only; All: into every joined channel; None: into none.
            public Task SetChannelTransmissionModeAsync(TransmissionMode transmissionMode, string channelName = null)
            {
                transmitting = transmissionMode switch
                {
                    TransmissionMode.Single => new List<string> { channelName },
                    TransmissionMode.All => channels.Keys.ToList(),
                    _ => new List<string>(),
                };
                return Task.CompletedTask;
            }

            public void Set3DPosition(GameObject participantObject, string channelName, bool allowPanning = true)
            {
                throw new NotSupportedException();
            }

            public void MuteInputDevice()
            {
                IsInputDeviceMuted = true;
            }

            public void UnmuteInputDevice()
            {
                IsInputDeviceMuted = false;
            }

            public void SetInputDeviceVolume(int value)
            {
                InputDeviceVolume = value;
            }

            public void SetOutputDeviceVolume(int value)
            {
                OutputDeviceVolume = value;
            }
        }
    }
}
