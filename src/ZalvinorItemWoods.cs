/*
 * Handles a piece of firewood an avatar picks up, carries in its right hand, drops or feeds to a
 * fire. ActionItem turns off its collider and gravity and, after a short delay, parents it to the
 * hand. ReleaseItem or ReleaseItemRemote unparents it; after stoking, the wood is hidden at its
 * starting pose for 300 seconds before it reappears and announces its return. Pickups by other
 * players arrive through Holding and are applied on a later Update once that player's avatar is
 * found, and targeting adds an outline material.
 */
using DralaZo;
using System.Collections;
using UnityEngine;

public class ZalvinorItemWoods : ZalvinorItem
{
    private Renderer _rend;
    private Material[] _originalMaterials;
    private Material _outlineMaterial;

    private Animator _animator;
    /// <summary>
    /// Pose captured in Start, where the wood returns after being burned.
    /// </summary>
    private Vector3 _firstPosition ;
    private Quaternion _firstRotation ;

    MeshRenderer[] _meshRenderers = null;
    Collider[] _colliders = null;
    /// <summary>
    /// Parent before pickup, restored on release; set only when a pickup completes.
    /// </summary>
    Transform _orignalParent = null;

    // 拾われた状態（他プレイヤー用）
    string _holdingPlayerId = null;

    protected override void Start()
    {
        _firstPosition = transform.position;
        _firstRotation = transform.rotation;
        _meshRenderers = GetComponentsInChildren<MeshRenderer>();
        _colliders = GetComponentsInChildren<Collider>();

        // _originalMaterials holds the renderer's own array and is reused to undo TargetOn.
        _outlineMaterial = Resources.Load<Material>("ZalvinorOutline");
        _rend = GetComponent<Renderer>();
        _originalMaterials = _rend.materials;
    }

    protected override void OnEnable()
    {
    }

    protected override void Update()
    {
        // 他のプレイヤーに拾われていたら
        if (_holdingPlayerId != null)
        {
            // Until the player can be found, the id stays set and the lookup is retried each
            // frame; when found, the id is cleared even if the avatar has no Animator.
            var player = GalriRo.ZalvinorAvatarsManager.getInstance().GetPlayer(_holdingPlayerId);
            if (player != null)
            {
                var animator = player.GetComponent<Animator>();
                if (animator != null)
                {
                    ActionItem(animator);
                }
                _holdingPlayerId = null;
            }
        }
    }


    public  void Holding(string playerId)
    {
        _holdingPlayerId = playerId;
    }

    public override ItemType GetItemType()
    {
        return ItemType.WOODS;
    }

    public override ZalvinorAnimController.ActionDef GetAction()
    {
        return ZalvinorAnimController.ActionDef.PICKUP;
    }

    public override void ActionItem(Animator animator)
    {
        if (animator == null) return;
        _animator = animator;
        // Collider and gravity go off at once, so the wood neither falls nor blocks the avatar
        // during the 0.5 s before it reaches the hand.
        gameObject.GetComponent<CapsuleCollider>().enabled = false;
        gameObject.GetComponent<Rigidbody>().useGravity = false;
        StartCoroutine(PickUpAfterDelay(0.5f));
    }

    private IEnumerator PickUpAfterDelay(float delay)
    {
        Debug.Log("薪を掴む");
        yield return new WaitForSeconds(delay);
        // The parent is saved here, after the delay, and SetParent with false keeps local values,
        // so the offsets below are relative to the hand: 0.09 along +X and 0.04 down, turned 90
        // about X and -30 about Z.
        _orignalParent = gameObject.transform.parent;
        var hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
        gameObject.transform.SetParent(hand, false);
        gameObject.transform.localPosition = Vector3.zero;

        // 手の持ち位置調整
        gameObject.transform.localPosition = Vector3.left * (-0.09f) + Vector3.down * 0.04f;
        gameObject.transform.localRotation = Quaternion.identity;
        gameObject.transform.localEulerAngles = new Vector3(90, 0, -30);

        TargetOff();
        // Only the local player's state records that an item is held.
        if (_animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            ZalvinorStateManager.getInstance(_animator).HoldingItem = true;
        }
    }


    /// <summary>
    /// Releases for a remote player; the local held flag and action are left as they are.
    /// </summary>
    public void ReleaseItemRemote(Animator animator, bool bStoke)
    {
        if (animator == null) return;
        StartCoroutine(PickDownAfterDelay(bStoke));
    }

    /// <summary>
    /// If the avatar is already stoking, the action is left alone and the wood is consumed;
    /// otherwise the pickup action is played again for putting it down.
    /// </summary>
    public override void ReleaseItem(Animator animator, ZalvinorAnimController animCtrl)
    {
        if (animator == null || animCtrl == null) return;

        // 焚べる中は何もしない
        bool bStoke = (ZalvinorAnimController.ActionDef.STOKE == animCtrl.GetAction(animator));
        if (!bStoke)
        {
            animCtrl.SetAction(animator, ZalvinorAnimController.ActionDef.PICKUP);
        }

        StartCoroutine(PickDownAfterDelay(bStoke));

        if (animator.gameObject == GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer())
        {
            ZalvinorStateManager.getInstance(animator).HoldingItem = false;
        }
    }

    /// <summary>
    /// A stoked wood has its rotation zeroed, stays in hand 3 seconds, then is unparented, hidden
    /// and moved to its starting pose; 300 seconds later it reappears and a Repop state is sent. A
    /// dropped wood is unparented after 0.5 seconds where it is. Either way collider and gravity
    /// come back only at the end.
    /// </summary>
    private IEnumerator PickDownAfterDelay(bool bStoke)
    {
        if (bStoke)
        {
            Debug.Log("焚べた");
            gameObject.transform.localEulerAngles = new Vector3(0, 0, 0);
            yield return new WaitForSeconds(3f);
            gameObject.transform.parent = _orignalParent;
            SetVisible(false);
            transform.position = _firstPosition;
            transform.rotation = _firstRotation;
            yield return new WaitForSeconds(300f);
            SetVisible(true);
            GalriRo.ZalvinorAvatarsManager.getInstance().SendFireWoodState(this, DralaZo.Location.ItemState.Repop);
        }
        else
        {
            Debug.Log("薪を離す");
            yield return new WaitForSeconds(0.5f);
            gameObject.transform.parent = _orignalParent;
        }
        gameObject.GetComponent<CapsuleCollider>().enabled = true;
        gameObject.GetComponent<Rigidbody>().useGravity = true;
    }

    /// <summary>
    /// Toggles only the MeshRenderer and collider on this object itself.
    /// </summary>
    public void SetVisible(bool visible)
    {
        GetComponent<MeshRenderer>().enabled = visible;
        GetComponent<CapsuleCollider>().enabled = visible;
    }

    /// <summary>
    /// The stand point is 0.5 short of the wood on the line from the local player, so the avatar
    /// approaches along its current direction and faces the wood per GetRotation.
    /// </summary>
    public override Vector3 GetPosition()
    {
        var player = GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer(); 
        Vector3 dir = (this.transform.position - player.transform.position).normalized;
        return this.transform.position - dir * 0.5f;
    }

    public override Quaternion GetRotation()
    {
        var player = GalriRo.ZalvinorAvatarsManager.getInstance().GetLocalPlayer();
        return Quaternion.LookRotation(this.transform.position - player.transform.position);
    }

    /// <summary>
    /// Builds a new array holding the original materials plus the outline in the last slot.
    /// </summary>
    public override void TargetOn()
    {
        Debug.Log("薪を選択状態にする");

        // アウトラインを追加
        Material[] mats = new Material[_originalMaterials.Length + 1];

        // アウトライン(一番下のレイヤー)
        for (int i = 0; i < _originalMaterials.Length; i++)
        {
            mats[i] = _originalMaterials[i];
        }
        mats[mats.Length - 1] = _outlineMaterial;
        _rend.materials = mats;
    }

    /// <summary>
    /// Restoring the saved array removes the outline.
    /// </summary>
    public override void TargetOff()
    {
        Debug.Log("薪の選択状態解除");
        // 選択状態を解除
        _rend.materials = _originalMaterials; // 元の状態に戻す
    }
}
