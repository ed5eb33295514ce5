/*
 * Drives a UI Toolkit loading overlay. Awake looks up the overlay, spinner and caption by element
 * name and hides the overlay. ShowLoading and HideLoading toggle the overlay's inline display
 * style, and Update spins the spinner only while that style is Flex.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ZalvinorUIProgress : MonoBehaviour
{
    // UI Document内の各要素への参照
    private VisualElement _loadingOverlay;
    private VisualElement _spinner;
    private Label _progressText;

    // スピナーの回転角度を保持する変数
    private float _currentAngle = 0f;

    /// <summary>
    /// Requires a UIDocument on this GameObject and UXML elements with the queried names, because
    /// HideLoading uses the overlay without a null check.
    /// </summary>
    void Awake()
    {
        // UIDocumentから各要素を取得
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        // UXMLで設定したnameを使って要素を検索
        _loadingOverlay = root.Q<VisualElement>("LoadingOverlay");
        _spinner = root.Q<VisualElement>("Spinner");
        _progressText = root.Q<Label>("ProgressText");

        // 初期状態でローディングを非表示にする
        HideLoading();
    }

    void Update()
    {
        // ローディング画面が表示されている場合のみ回転を実行
        if (_loadingOverlay != null && _loadingOverlay.style.display == DisplayStyle.Flex)
        {
            // 毎秒360度（1周）回転
            _currentAngle += 360f * Time.deltaTime;
            
            // 角度が360度を超えないように調整
            if (_currentAngle >= 360f)
            {
                // Subtracting keeps the overshoot instead of dropping it: at 359° with a 0.02 s
                // frame the angle reaches 366.2° and wraps to 6.2°.
                _currentAngle -= 360f;
            }

            // UI Documentの要素にRotateスタイルを適用し、滑らかに回転させる
            _spinner.style.rotate = new StyleRotate(new Rotate(new Angle(_currentAngle, AngleUnit.Degree)));
        }
    }

    /// <summary>
    /// ローディング画面を表示します
    /// </summary>
    /// <param name="caption">表示するテキスト</param>
    public void ShowLoading(string caption)
    {
        _loadingOverlay.style.display = DisplayStyle.Flex;
        
        // Each showing starts the spin from 0° rather than from wherever the previous showing
        // stopped.
        _currentAngle = 0f; // リセット
        SetProgress(caption);
    }

    /// <summary>
    /// ローディングテキストを更新します
    /// </summary>
    /// <param name="caption">更新するテキスト</param>
    public void SetProgress(string caption)
    {
        _progressText.text = caption;
    }

    /// <summary>
    /// ローディング画面を非表示にします
    /// </summary>
    public void HideLoading()
    {
        _loadingOverlay.style.display = DisplayStyle.None;
    }
}
