using UnityEngine;

/// <summary>
/// What the UI asks of an avatar, local or remote.
/// </summary>
public interface IZalvinorAvatarBase
{
    bool IsLocalPlayer();
    string GetPlayerName();
    Texture2D GetAvatarImage();
}
