/*
 * Describes a chair an avatar sits on: it asks for the sit action and a seat point 0.2 in front of
 * the chair's origin and 0.2 lower, facing the chair's own direction, while targeting, use and
 * release only log.
 */
using UnityEngine;

public class ZalvinorItemChair : ZalvinorItem
{

    public override ItemType GetItemType()
    {
        return ItemType.CHAIR;
    }
    public override bool IsOccupied() 
    {
        return _isOccupied;
    }

    public override Vector3 GetPosition()
    {
        Vector3 pos = transform.position + transform.forward * 0.2f;
        pos.y -= 0.2f;
        return pos;
    }

    public override Quaternion GetRotation()
    {
        return transform.rotation;
    }

    public override void TargetOn() 
    {
        Debug.Log("座る椅子の選択状態");
    }

    public override void TargetOff() 
    {
        Debug.Log("座る椅子の選択状態解除");
    }

    public override ZalvinorAnimController.ActionDef GetAction()
    {
        return ZalvinorAnimController.ActionDef.SIT;
    }

    public override void ActionItem(Animator animator)
    {
        Debug.Log("椅子に座る");
    }

    public override void ReleaseItem(Animator animator, ZalvinorAnimController animCtrl)
    {
        Debug.Log("座っていた椅子を開放");
    }
}
