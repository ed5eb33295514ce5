/*
 * Base class for UI views. The controller calls Initialize once after instantiating the view,
 * which stores the controller and instance and then runs OnInitialize. SetActiveUI runs OnActiveUI
 * each time the view is shown. Update forwards to OnUpdate every frame, even while the view is
 * hidden by display style, because its GameObject stays active.
 */
using UnityEngine;
using System.Threading.Tasks;

public class ZalvinorUIViewBase : MonoBehaviour
{
    /// <summary>
    /// Set by Initialize; ChangeUI needs it, so ChangeUI must not be called before Initialize.
    /// </summary>
    public ZalvinorUIController _controller;
    protected GameObject _gameObject;
    public void Initialize(ZalvinorUIController controller, GameObject gameObject)
    {
        _controller = controller;
        _gameObject = gameObject;
        OnInitialize();
    }

    /// <summary>
    /// Lets a view request a switch, which hides every other view via the controller.
    /// </summary>
    public async Task ChangeUI(string name)
    {
        await _controller.OnChangeUI(name);
    }

    //=========================================================================
    /// <summary>
    /// UIをアクティブにする
    /// </summary>
    //=========================================================================
    public async Task SetActiveUI()
    {
        await OnActiveUI();
    }

    private void Update()
    {
        // 毎フレーム呼ぶ
        OnUpdate();
    }

    //=========================================================================
    /// <summary>
    /// Initializeの後呼ばれる
    /// </summary>
    //=========================================================================
    protected virtual void OnInitialize()
    {
    }

    //=========================================================================
    /// <summary>
    /// これからUIを表示するタイミングで呼ばれる
    /// </summary>
    //=========================================================================
    protected virtual async Task OnActiveUI()
    {
    }

    //=========================================================================
    /// <summary>
    /// 引数の座標がUIの上だったら返却
    /// </summary>
    /// <param name="posiiton">画面上座標</param>
    /// <returns>UIの上だったらTrue</returns>
    //=========================================================================
    public virtual bool IsHitMenu(Vector2 posiiton)
    {
        // Default for views with no hit area: they never block input.
        return false;
    }

    //=========================================================================
    /// <summary>
    /// 毎フレーム更新
    /// </summary>
    //=========================================================================
    protected virtual void OnUpdate()
    {
    }
}
