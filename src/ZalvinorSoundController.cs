/*
 * Switches the ambient sound by sky state: all three sources are muted first, then the one for the
 * given state is unmuted.
 */
using UnityEngine;

public class ZalvinorSoundController : MonoBehaviour
{
    [SerializeField]
    AudioSource SoundNoon;
    [SerializeField]
    AudioSource SoundEvening;
    [SerializeField]
    AudioSource SoundNight;
    /// <summary>
    /// BGM・環境音のありなし切り替え
    /// </summary>
    /// <param name="state"></param>
    public void EnableSound(ZalvinorUIController.SkyState state)
    {
        SoundNoon.mute = true;
        SoundEvening.mute = true;
        SoundNight.mute = true;

        // Noon and Cloudy share the noon source, and Dawn and Night share the night source; a
        // state with no case here leaves all three muted.
        switch (state)
        {
            case ZalvinorUIController.SkyState.Noon:
                SoundNoon.mute = false;
                break;
            case ZalvinorUIController.SkyState.Cloudy:
                SoundNoon.mute = false;
                break;
            case ZalvinorUIController.SkyState.Dusk:
                SoundEvening.mute = false;
                break;
            case ZalvinorUIController.SkyState.Dawn:
                SoundNight.mute = false;
                break;
            case ZalvinorUIController.SkyState.Night:
                SoundNight.mute = false;
                break;
        }
    }
}
