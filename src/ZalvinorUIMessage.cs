/*
 * Runs a one-shot message box over a UIDocument. OnEnable looks up the title, message and two
 * buttons and binds the click handlers. WaitUntilButtonClickedAsync then fills in the text and
 * returns a task that the first click completes. OnEnable must have run before that call.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Threading.Tasks;

public class ZalvinorUIMessage : MonoBehaviour
{
	private VisualElement _root;
	private Label _title;
	private Label _message;
	private Button _button1;
	private Button _button2;
	private TaskCompletionSource<MessageResult> _tcs;
	public enum MessageResult
	{
		Button1 = 0,
		Button2,
	}

	public class MessageInfo
	{
		public string Title;
		public string Message;
		public string ButtonCaption1;
		public string ButtonCaption2;
	}

	/// <summary>
	/// A null caption hides its button, so a message can offer zero, one or two choices. Each call
	/// replaces the pending task.
	/// </summary>
	public Task<MessageResult> WaitUntilButtonClickedAsync(MessageInfo info)
    {
		// 非同期処理を明示的に書く場合はこうやって
		// TaskCompletionSourceを作成
		_tcs = new TaskCompletionSource<MessageResult>();

		// Unityイベントコールバックでタスク完了させる
		_title.text = info.Title;
		_message.text = info.Message;
		if (info.ButtonCaption1 != null) {
			_button1.text = info.ButtonCaption1;
			_button1.style.display = DisplayStyle.Flex;
		} else {
			_button1.style.display = DisplayStyle.None;
		}
		if (info.ButtonCaption2 != null) {
			_button2.text = info.ButtonCaption2;
			_button2.style.display = DisplayStyle.Flex;
		} else {
			_button2.style.display = DisplayStyle.None;
		}

        // 呼び出し元に返すタスク
        return _tcs.Task;
    }

    void OnEnable()
    {
		UIDocument uiDoc = GetComponent<UIDocument>();

        _root   = uiDoc.rootVisualElement;
        _title  = _root.Q<Label>("LabelTitle");
        _message = _root.Q<Label>("LabelMessage");
        _button1 = _root.Q<Button>("Button1");
        _button2 = _root.Q<Button>("Button2");

		// 登録済みなら解除してから再登録
		_button1.clicked -= OnButton1Clicked;
		_button1.clicked += OnButton1Clicked;
		_button2.clicked -= OnButton2Clicked;
		_button2.clicked += OnButton2Clicked;
    }

    private void OnButton1Clicked()
    {
        OnClickResult(MessageResult.Button1);
    }
    private void OnButton2Clicked()
    {
        OnClickResult(MessageResult.Button2);
    }

    private void OnClickResult(MessageResult result)
    {
		// タスク完了フラグを立てる
        _tcs?.TrySetResult(result);
    }
}
