/*
 * Keeps one logical action per avatar and translates action changes into Animator parameters.
 * SetAction stores the action and writes the bools, integers or triggers for it. GetAction returns
 * the stored value. ResetTrigger returns the one-shot DRINK and PICKUP actions to a resting action
 * after they have been reported. Seated state is also mirrored into ZalvinorStateManager's SitChair
 * and SitGrand flags, and only SetAction writes both the stored action and the Animator.
 */
using UnityEngine;

public class ZalvinorAnimController
{
    public enum ActionDef
    {
        IDLE,           // 停止中
        WALK,           // 歩き
        RUN,            // 走行
        SIT,            // いす着席
        GROUND_SIT,     // 地べた座り
        FLOAT,          // 浮き
        SWIM,           // 泳ぎ
        DRINK,          // 飲む
        PICKUP,         // 拾う
        STOKE,          // 焚き火くべる

    };

    // 現在のアクション状態
    private ActionDef _action = ActionDef.IDLE;
    
    /// <summary>
    /// 現在のアクション状態を取得
    /// </summary>
    public ZalvinorAnimController.ActionDef GetAction(Animator animator)
    {
        // Returns the value last written by SetAction or ResetTrigger, not anything read back from
        // the Animator.
        return _action;
    }

    /// <summary>
    /// アクション終了時に通知
    /// これはローカルアバターだけが叩くメソッド。
    /// Localアバターはモーション終了してから次のモーションに遷移するので、アクションの終了はステートベースで落ち着くように見える
    /// Remoteアバターは別のコネクションからアクション通知が来るので、通知が遅れたりは遅れなかったりコネクションベースで落ち着くように見える
    /// </summary>
    public void ResetTrigger(Animator animator)
    {
        // DRINK falls back to the pose the Animator bools still report. With IsSitting true it
        // becomes SIT, so a seated drink leaves the avatar seated; with both sit bools false it
        // becomes IDLE.
        if(_action == ActionDef.DRINK)
        {
            // ステートによってDRINKからの復帰が異なる
            if (animator.GetBool("IsSitting"))
            {
                _action = ActionDef.SIT;
            }
            else if (animator.GetBool("IsGroundSitting"))
            {
                _action = ActionDef.GROUND_SIT;
            }
            else
            {
                _action = ActionDef.IDLE;
            }
        }

        // PICKUP always returns to IDLE, and every other action is left unchanged. That makes
        // calling this every frame harmless while walking or sitting.
        if(_action == ActionDef.PICKUP)
        {
            _action = ActionDef.IDLE;
        }
    }
    
    public void SetAction(Animator animator, ActionDef action)
    {
        // The action is stored before the Animator is touched. GetAction therefore reports the new
        // action even for cases such as FLOAT that skip the write when the value already matches.
        _action = action;
        switch (action)
        {
            case ActionDef.IDLE:
                // The GetBool checks only skip redundant writes; the result equals clearing all
                // three pose bools unconditionally.
                if (animator.GetBool("IsSitting"))
                {
                    animator.SetBool("IsSitting", false);
                }
                if (animator.GetBool("IsGroundSitting"))
                {
                    animator.SetBool("IsGroundSitting", false);
                }
                if (animator.GetBool("IsStoke"))
                {
                    animator.SetBool("IsStoke", false);
                }
                animator.SetInteger("Swim", 0);     // 陸
                animator.SetInteger("Move", 0);     // 待機
                {
                    ZalvinorStateManager.getInstance(animator).SitChair = false;
                    ZalvinorStateManager.getInstance(animator).SitGrand = false;
                }
                break;

            case ActionDef.WALK:
                if (animator.GetBool("IsSitting"))
                {
                    animator.SetBool("IsSitting", false);
                }
                if (animator.GetBool("IsGroundSitting"))
                {
                    animator.SetBool("IsGroundSitting", false);
                }
                if (animator.GetBool("IsStoke"))
                {
                    animator.SetBool("IsStoke", false);
                }
                animator.SetInteger("Swim", 0);     // 陸
                animator.SetInteger("Move", 3);     // 歩き
                ZalvinorStateManager.getInstance(animator).SitChair = false;
                ZalvinorStateManager.getInstance(animator).SitGrand = false;
                break;

            case ActionDef.RUN:
                if (animator.GetBool("IsSitting"))
                {
                    animator.SetBool("IsSitting", false);
                }
                if (animator.GetBool("IsGroundSitting"))
                {
                    animator.SetBool("IsGroundSitting", false);
                }
                if (animator.GetBool("IsStoke"))
                {
                    animator.SetBool("IsStoke", false);
                }
                animator.SetInteger("Swim", 0);     // 陸
                animator.SetInteger("Move", 5);     // 走り
                ZalvinorStateManager.getInstance(animator).SitChair = false;
                ZalvinorStateManager.getInstance(animator).SitGrand = false;
                break;

            // SIT and GROUND_SIT only raise their own bool. They leave the other pose bools and
            // the Move and Swim integers untouched.
            case ActionDef.SIT:
                animator.SetBool("IsSitting", true);
                ZalvinorStateManager.getInstance(animator).SitChair = true;
                break;

            case ActionDef.GROUND_SIT:
                animator.SetBool("IsGroundSitting", true);
                ZalvinorStateManager.getInstance(animator).SitGrand = true;
                break;

            case ActionDef.FLOAT:
                if (animator.GetInteger("Swim") != 3)
                {
                    animator.SetInteger("Swim", 3);     // 浮き
                }
                break;

            case ActionDef.SWIM:
                if (animator.GetInteger("Swim") != 5)
                {
                    animator.SetInteger("Swim", 5);   // クロール
                }
                break;

            // A seated drink fires SittingDrink and a standing one fires Drink. A ground-sitting
            // avatar gets no trigger, yet the stored action is still DRINK until ResetTrigger
            // changes it.
            case ActionDef.DRINK:
                if (animator.GetBool("IsSitting"))
                {
                    animator.SetTrigger("SittingDrink");
                }
                else if (!animator.GetBool("IsGroundSitting"))
                {
                    // 地べた座りの場合は抑止
                    animator.SetTrigger("Drink");
                }
                break;

            case ActionDef.PICKUP:
                animator.SetTrigger("PickUp");
                break;

            // STOKE is a held bool rather than a trigger, so it stays on until IDLE, WALK or RUN
            // clears it.
            case ActionDef.STOKE:
                animator.SetBool("IsStoke", true);
                break;
        }
    }

}
