/*
 * Gives the rest of the game one shared entry point to the UI controller. The single instance is
 * built on first use of the class and looks up the controller object by name once. If that object
 * is not found then, every method here returns early or gives a default. UpdateAction turns the
 * current animation action and the character's state flags into which play-screen buttons are
 * enabled.
 */
using UnityEngine;

public class ZalvinorUI
{
    private ZalvinorUIController _controller = null;
    /// <summary>
    /// Created by the static initializer, so the name lookup in the constructor runs once, when the
    /// class is first used.
    /// </summary>
    private static ZalvinorUI _instance = new ZalvinorUI();

    /// <summary>
    /// Only stored here and returned by GetFontSize; no other method in this class reads it.
    /// </summary>
    private float _fontSize = 12f;

    public static ZalvinorUI getInstance()
    {
        return _instance;
    }

    private ZalvinorUI()
    {
        GameObject go = GameObject.Find("ZalvinorUIController");
        if (go != null)
        {
            _controller = go.GetComponent<ZalvinorUIController>();
        }
    }

    public ZalvinorUIController Controller()
    {
        return _controller;
    }

    public ZalvinorUIViewBase GetZalvinorUI(string prefabName)
    {
        if (_controller == null)
        {
            return null;
        }
        return _controller.GetZalvinorUI(prefabName);
    }

    public void SetPlayerCount(int count)
    {
        if (_controller == null)
        {
            return;
        }
        ZalvinorUIViewPlay gui = (ZalvinorUIViewPlay)_controller.GetZalvinorUI("PlayUI");
        if (gui != null)
        {
            gui.SetPlayerCount(count);
        }
    }

    public bool IsHitMenu(Vector2 position)
    {
        if (_controller == null)
        {
            return false;
        }
        return _controller.IsHitMenu(position);
    }

    public float GetFontSize()
    {
        return _fontSize;
    }

    public void SetFontSize(float fontSize)
    {
        _fontSize = fontSize;
    }

    public ZalvinorUIController.SkyState SkyState()
    {
        if (_controller == null)
        {
            // Noon is reported when there is no controller.
            return ZalvinorUIController.SkyState.Noon;
        }
        return _controller._skyState;
    }

    public void SetSkyState(ZalvinorUIController.SkyState skyState, bool bNeedSync)
    {
        if (_controller == null)
        {
            return;
        }
        _controller.SetSkyState(skyState, bNeedSync);
    }

    public void SetAudioVolume(string name, float volume)
    {
        if (_controller == null)
        {
            return;
        }
        _controller.SetAudioVolume(name, volume);
    }

    public void OnRecieveMessage(GameObject sender, string message)
    {
        if (_controller == null)
        {
            return;
        }
        _controller.OnRecieveMessage(sender, message);
    }

    public void UpdateAction(ZalvinorAnimController.ActionDef action, Animator animator)
    {
        if (_controller == null)
        {
            return;
        }
        ZalvinorUIViewPlay gui = (ZalvinorUIViewPlay)_controller.GetZalvinorUI("PlayUI");
        if (gui == null)
        {
            return;
        }
        // Sets the base state from the action: IDLE allows drinking and sitting on the ground,
        // moving actions forbid both, and any other action leaves the buttons as they were. The
        // checks below run in order, and later ones override earlier ones.
        switch (action)
        {
            case ZalvinorAnimController.ActionDef.IDLE:
                gui.Drinkable(true);
                gui.GrandSitable(true);
                break;
            case ZalvinorAnimController.ActionDef.WALK:
            case ZalvinorAnimController.ActionDef.RUN:
            case ZalvinorAnimController.ActionDef.FLOAT:
            case ZalvinorAnimController.ActionDef.SWIM:
                gui.Drinkable(false);
                gui.GrandSitable(false);
                break;
            default:
                break;
        }
        if (ZalvinorStateManager.getInstance(animator).HoldingItem)
        {
            gui.RelaseItem(true);
            gui.Drinkable(false);
        }
        // Sitting on a chair hides the release button even when an item is held. For example, with
        // HoldingItem and SitChair set and action IDLE, drinking ends up off, because the holding
        // check turns it off and both later enable paths need no held item.
        if (ZalvinorStateManager.getInstance(animator).SitChair)
        {
            gui.RelaseItem(false);
            gui.GrandSitable(false);
            if (!ZalvinorStateManager.getInstance(animator).HoldingItem)
            {
                if(action == ZalvinorAnimController.ActionDef.IDLE)
                {
                    gui.Drinkable(true);
                }
            }
        }
        if (ZalvinorStateManager.getInstance(animator).SitGrand)
        {
            gui.RelaseItem(false);
            gui.Drinkable(false);
            gui.GrandSitable(false);
        }
        // While drinking, the drink button stays off and the final enable step is skipped.
        if (ZalvinorStateManager.getInstance(animator).Drinking)
        {
            gui.Drinkable(false);
            return;
        }
        // Otherwise drinking is enabled again in IDLE or SIT when no item is held and the
        // character is not sitting on the ground.
        if (!ZalvinorStateManager.getInstance(animator).HoldingItem && !ZalvinorStateManager.getInstance(animator).SitGrand)
        {
            if (action == ZalvinorAnimController.ActionDef.IDLE || action == ZalvinorAnimController.ActionDef.SIT)
            {
                gui.Drinkable(true);
            }
        }
    }

    public void ProgressStart(string caption)
    {
        if (_controller == null)
        {
            return;
        }
        _controller.ProgressStart(caption);
    }

    public void ProgressEnd()
    {
        if (_controller == null)
        {
            return;
        }
        _controller.ProgressEnd();
    }

    public bool UpdateWhiteoutIntensity(bool bRaise)
    {
        if (_controller == null)
        {
            return false;
        }
        return _controller.UpdateWhiteoutIntensity(bRaise);
    }
}
