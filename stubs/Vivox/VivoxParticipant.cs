// Stand-in for Unity Vivox's VivoxParticipant (Unity.Services.Vivox), a player in a joined channel, written for this project.
using System;

namespace Unity.Services.Vivox
{
    public sealed class VivoxParticipant
    {
        bool speechDetected;

        public string PlayerId { get; }
        public string ChannelName { get; }
        public bool IsSelf { get; }
        public bool IsInAudio { get; internal set; }
        // Energy of the participant's voice, 0 to 1.
        public double AudioEnergy { get; private set; }

        public event Action ParticipantAudioEnergyChanged;
        public event Action ParticipantSpeechDetected;

        internal VivoxParticipant(string playerId, string channelName, bool isSelf)
        {
            PlayerId = playerId;
            ChannelName = channelName;
            IsSelf = isSelf;
        }

        // Raises the energy event on a change, and the speech event when speaking starts or stops.
        internal void SetAudioEnergy(double energy)
        {
            if (energy == AudioEnergy)
            {
                return;
            }
            AudioEnergy = energy;
            ParticipantAudioEnergyChanged?.Invoke();
            if (energy > 0 != speechDetected)
            {
                speechDetected = energy > 0;
                ParticipantSpeechDetected?.Invoke();
            }
        }
    }
}
