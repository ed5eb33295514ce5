/*
 * After animation runs each frame, sets the front panel bone to one of two fixed local rotations
 * chosen by the serialized openFrontPanel flag.
 */
using UnityEngine;

/// <summary>
/// ドライブで小道具制御を行う
/// </summary>
public class JEEP : MonoBehaviour
{
    [SerializeField] private Transform boneFrontPanel;                   // 大サイズの電光パネル

    [SerializeField] private bool openFrontPanel = false;

    /// <summary>
    /// Start
    /// </summary>
    void Start()
    {
    }


    /// <summary>
    /// アップデート後にLateUpdateを実施する。
    /// アニメーション調整のためにアニメーションの位置確定後に実施
    /// </summary>
    private void LateUpdate()
    {
        // Running in LateUpdate lets this pose override whatever the animator wrote to the bone
        // this frame. The two poses differ only in the X angle.
        if (openFrontPanel)
        {
            boneFrontPanel.localRotation = Quaternion.Euler(-166f, 90.598f, -1.015f);
        }
        else
        {
            boneFrontPanel.localRotation = Quaternion.Euler(-62.566f, 90.598f, -1.015f);
        }
    }

}
