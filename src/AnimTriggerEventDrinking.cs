/*
 * Sits on the standing-drink animator state. On entry it sets the shared Drinking flag for the
 * local player's avatar, and on exit it clears the flag; remote avatars are only logged.
 */
using UnityEngine;

/// <summary>
/// 飲酒アニメーション状態通知
/// </summary>
public class AnimTriggerEventDrinking : StateMachineBehaviour
{
    // 状態に入ったときに呼ばれる
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The local avatar is found by comparing this animator's GameObject with the manager's
        // local player. Remote copies playing the same state therefore never touch the flag.
        if (animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            Debug.Log("★立ち呑みはじめた[Local]");
            ZalvinorStateManager.getInstance(animator).Drinking = true;
        }
        else
        {
            Debug.Log("★立ち呑みはじめた[Remote]");
        }
    }
    
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        if (animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            Debug.Log("★立ち呑みほした[Local]");
            ZalvinorStateManager.getInstance(animator).Drinking = false;
        }
        else
        {
            Debug.Log("★立ち呑みほした[Remote]");
        }
    }

}
