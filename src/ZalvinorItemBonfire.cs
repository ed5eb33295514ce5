/*
 * Runs a bonfire whose flame height shrinks over time and can be stoked back up; when left at
 * minimum at night, it goes out and triggers a forced exit. Update steps a small state machine
 * (burning, waiting to go out, waiting, finished) and every frame applies _flameSize to the
 * particle system's height. Stoking, local or remote through SetStoke, returns the fire to Burning
 * and restarts the particles.
 */
using System.Collections;
using UnityEngine;

public class ZalvinorItemBonfire : ZalvinorItem
    {
        /// <summary>
        /// Flame height used as the particle system's Y scale, kept between FIRE_MIN and FIRE_MAX
        /// while burning.
        /// </summary>
        float _flameSize = FIRE_INIT;
        ParticleSystem _fire;

        const float FIRE_MIN = 0.0001f;
        const float FIRE_MAX = 0.5f;
        const float FIRE_INIT = 0.2f;

        /// <summary>
        /// Seconds accumulated in the current state; each state resets it when it moves on.
        /// </summary>
        float _timer = 0f;
        string _forceEjectPlayerId = null;
        enum FireState
        {
            Burning,                // 炎上中
            WaitingBeforeExtinguish,// 消火待ち状態（火が小さくなって1分以内に焚べたら鎮火しない）
            WaitingBeforeEvent,     // イベント待ち
            Finished                // 終了
        }
        FireState _fireState = FireState.Burning;

        protected override void Start()
        {
            _fire = gameObject.GetComponentInChildren<ParticleSystem>();
            _fire.transform.localScale = new Vector3(0.4f, _flameSize, 0.4f);
        }


        protected override void Update()
        {
            switch (_fireState)
            {
                case FireState.Burning:
                    UpdateBurning();
                    break;
                case FireState.WaitingBeforeExtinguish:
                    UpdateWaitingBeforeExtinguish();
                    break;
                case FireState.WaitingBeforeEvent:
                    UpdateWaitingBeforeEvent();
                    break;
                case FireState.Finished:
                    OnUpdateEnding();
                    break;
            }
            _fire.transform.localScale = new Vector3(0.4f, _flameSize, 0.4f);
        }

        void UpdateBurning()
        {
            _timer += Time.deltaTime;
            // Every 0.125 s the flame drops by FIRE_MIN, so from FIRE_INIT of 0.2 it takes about
            // 1999 steps, roughly 250 seconds, to reach the minimum.
            if (_timer >= 0.125)
            {
                _timer -= 0.125f;
                _flameSize = Mathf.Max(FIRE_MIN, _flameSize - FIRE_MIN);
                // At the minimum the fire moves on only if the sky is night; otherwise it stays in
                // Burning at minimum size and rechecks on each 0.125 s tick.
                if (_flameSize <= FIRE_MIN)
                {
                    _timer = 0f;
                    if (ZalvinorUI.getInstance().SkyState() == ZalvinorUIController.SkyState.Night)
                    {
                        _fireState = FireState.WaitingBeforeExtinguish;
                    }
                }
            }
        }
        void UpdateWaitingBeforeExtinguish()
        {
            _timer += Time.deltaTime;
            // After 60 seconds at minimum without stoking, the particles stop and the height drops
            // to zero.
            if (_timer >= 60f)
            {
                _timer = 0f;
                _flameSize = 0f;
                _fire.Stop();
                _fireState = FireState.WaitingBeforeEvent;
            }
        }
        void UpdateWaitingBeforeEvent()
        {
            _timer += Time.deltaTime;
            // After a further 10 seconds the fire is Finished, which starts the whiteout and
            // ejection sequence.
            if (_timer >= 10f)
            {
                _timer = 0f;
                _fireState = FireState.Finished;
            }
        }

        bool bRaiseMax = false;
        bool bRequestingEject = false;
        /// <summary>
        /// Called every frame while Finished; being async void, each call runs until its first
        /// await. bRequestingEject keeps a single query for the player to eject in flight, and
        /// later frames return until it resolves; a null answer means the query is repeated on the
        /// next frame.
        /// </summary>
        private async void OnUpdateEnding()
        {
            if (_forceEjectPlayerId == null)
            {
                if (bRequestingEject) return;
                bRequestingEject = true;
                _forceEjectPlayerId = await GalriRo.ZalvinorAvatarsManager.getInstance().GetForceEjectionPlayerId();
                bRequestingEject = false;
            }
            if (_forceEjectPlayerId == null) return;

            // The whiteout is raised on successive frames until UpdateWhiteoutIntensity(true)
            // reports the maximum; then, on each such frame, if the chosen id matches the local
            // player's, the play screen's exit handler runs.
            if (!bRaiseMax)
            {
                bRaiseMax = ZalvinorUI.getInstance().UpdateWhiteoutIntensity(true);
            }

            if (bRaiseMax)
            {
                var playerId = GalriRo.ZalvinorAvatarsManager.getInstance().GetPlayerId();
                Debug.Log($"Eject:[{_forceEjectPlayerId}], playId:[{playerId}]");
                if (_forceEjectPlayerId == playerId)
                {
                    ((ZalvinorUIViewPlay)ZalvinorUI.getInstance().GetZalvinorUI("PlayUI")).OnExitButtonClicked();
                }
            }

            // Once the whiteout has been lowered fully, the id and flag are cleared and the state
            // returns to WaitingBeforeEvent, so the sequence repeats after another 10 seconds
            // unless the fire is stoked.
            if (bRaiseMax && ZalvinorUI.getInstance().UpdateWhiteoutIntensity(false))
            {
                _forceEjectPlayerId = null;
                bRaiseMax = false;
                _fireState = FireState.WaitingBeforeEvent;
            }
        }

        public override ItemType GetItemType()
        {
            return ItemType.BONFIRE;
        }

        /// <summary>
        /// The avatar stands 0.7 in front of the fire and, per GetRotation, is turned 180 degrees
        /// to face it.
        /// </summary>
        public override Vector3 GetPosition()
        {
            return transform.position + transform.forward * 0.7f;
        }

        public override Quaternion GetRotation()
        {
            // Y軸を180°回転させて、火に対面させる
            return transform.rotation * Quaternion.Euler(0f, 180f, 0f);
        }
    public override ZalvinorAnimController.ActionDef GetAction()
        {
            return ZalvinorAnimController.ActionDef.STOKE;
        }

        public override void ActionItem(Animator animator)
    {
    }

        /// <summary>
        /// Applies a height received from elsewhere and relights the fire without sending anything
        /// back, unlike Stoke.
        /// </summary>
        public void SetStoke(float flameSize)
        {
            _flameSize = flameSize;
        _fireState = FireState.Burning;
        _fire.Play();
    }

    public void Stoke()
        {
            StartCoroutine(StokeDelay());
        }

        /// <summary>
        /// Waits 2 seconds, then adds FIRE_INIT capped at FIRE_MAX, e.g. 0.4 becomes 0.5, relights
        /// and sends the new height.
        /// </summary>
        private IEnumerator StokeDelay()
        {
            yield return new WaitForSeconds(2f);
            Debug.Log("焚べられた");
            _flameSize = Mathf.Min(FIRE_MAX, _flameSize + FIRE_INIT);

            _fireState = FireState.Burning;
            _fire.Play();
            GalriRo.ZalvinorAvatarsManager.getInstance().SendStoke(_flameSize);
        }

        public override void ReleaseItem(Animator animator, ZalvinorAnimController animCtrl)
        {
        }

    public float GetFlameSize()
    {
        return _flameSize;
    }
    }
