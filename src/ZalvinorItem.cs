/*
 * Defines the common base for items an avatar can use. Each subclass reports its kind, the pose
 * the avatar should take to use it and the action to play, and may react to being targeted, used
 * and released. Occupancy is a shared flag that SetOccupied writes and IsOccupied reads.
 */
using UnityEngine;

public abstract class ZalvinorItem : MonoBehaviour
{
    public enum ItemType
    {
        CHAIR = 0,
        WOODS,
        BONFIRE
    }

    /// <summary>
    /// Progress of an avatar toward using an item.
    /// </summary>
    public enum ItemState
    {
        None = 0,
        Move,       // 移動中
        Ready,      // 即時実行可能
        Action,     // 実行中
    }

    public class ItemInfo
    {
        // アイテム
        public ZalvinorItem _item;

        // アイテム状態
        public ItemState _state;
    }

    // アイテムが使用中かどうか
    protected bool _isOccupied;

    public abstract ItemType GetItemType();
    public abstract Vector3 GetPosition();
    public abstract Quaternion GetRotation();
    public abstract ZalvinorAnimController.ActionDef GetAction();

    protected virtual void Start() { }
    protected virtual void OnEnable() { }
    protected virtual void Update() { }

    public void SetOccupied(bool occupied) { _isOccupied = occupied; }
    public virtual bool IsOccupied() { return _isOccupied; }

    public virtual void TargetOn() {}
    public virtual void TargetOff() {}

    public virtual void ActionItem(Animator animator) { }
    public virtual void ReleaseItem(Animator animator, ZalvinorAnimController animCtrl) { }
}
