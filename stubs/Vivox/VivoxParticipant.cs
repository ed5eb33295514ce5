// Stand-in for Unity Vivox's VivoxParticipant (Unity.Services.Vivox), a player in a joined channel, written for this project.
using System;

namespace Unity.Services.Vivox
{
    public sealed class VivoxParticipant
    {
        public string PlayerId { get; }
        public string ChannelName { get; }
        public bool IsSelf { get; }
        public bool IsInAudio { get; internal set; }
        // Energy of the participant's voice, 0 to 1.
        public double AudioEnergy { get; internal set; }

        public event Action ParticipantAudioEnergyChanged;
        public event Action ParticipantSpeechDetected;

        internal VivoxParticipant(string playerId, string channelName, bool isSelf)
        {
            PlayerId = playerId;
            ChannelName = channelName;
            IsSelf = isSelf;
        }
    }
}
