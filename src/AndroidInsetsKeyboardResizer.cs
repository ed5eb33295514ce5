/*
 * On enable, caches the root visual element of a UIDocument on the same object; it stays null when
 * there is none.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class AndroidInsetsKeyboardResizer : MonoBehaviour
{
    private VisualElement rootVisualElement;

    void OnEnable()
    {
        var uiDocument = GetComponent<UIDocument>();
        if (uiDocument != null)
        {
            rootVisualElement = uiDocument.rootVisualElement;
        }
    }

    void Update()
    {
    }
}
