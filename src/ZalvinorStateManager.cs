/*
 * Holds one set of action flags per character, one object per Animator, created on first request
 * and kept in a static dictionary.
 */
using System.Collections.Generic;
using UnityEngine;

public class ZalvinorStateManager
{
    public bool Drinking { get; set; } = false;
    public bool SitChair { get; set; } = false;
    public bool SitGrand { get; set; } = false;
    public bool HoldingItem { get; set; } = false;

    /// <summary>
    /// Calls with the same Animator return the same object, so flags set by one caller are seen by
    /// every other.
    /// </summary>
    public static ZalvinorStateManager getInstance(Animator animator)
    {
        if (!_instanceList.ContainsKey(animator))
        {
            _instanceList[animator] = new ZalvinorStateManager();
        }
        return _instanceList[animator];
    }

    private ZalvinorStateManager()
    {
        // プライベートコンストラクタ
    }

    private static Dictionary<Animator, ZalvinorStateManager> _instanceList = new Dictionary<Animator, ZalvinorStateManager>();
}
