/*
 * Same flow as the standing-drink notifier but for the seated drink state. Entering it marks the
 * local avatar as Drinking in the state manager, leaving it clears the flag, and remote avatars
 * are only logged.
 */
using UnityEngine;

/// <summary>
/// 飲酒アニメーション状態通知
/// </summary>
public class AnimTriggerEventSittingDrink : StateMachineBehaviour
{
    // 状態に入ったときに呼ばれる
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            Debug.Log("★呑みはじめた[Local]");
            ZalvinorStateManager.getInstance(animator).Drinking = true;
        }
        else
        {
            Debug.Log("★呑みはじめた[Remote]");
        }
    }
    
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        // Exit uses the same local-player check, so for the local avatar Drinking is true exactly
        // while this state is active.
        if (animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            Debug.Log("★呑みほした[Local]");
            ZalvinorStateManager.getInstance(animator).Drinking = false;
        }
        else
        {
            Debug.Log("★呑みほした[Remote]");
        }
    }

}
