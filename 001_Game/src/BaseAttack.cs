/*
 * An abstract Unity component that paces one player attack by its cooldown and decides each frame
 * whether and how it fires. Update gives up on any of these: not equipped, paused, tutorial lock,
 * Omni charging or CanFire false. It then fires through ExecuteDirectional when the slot-0 attack
 * is pressed, by input or a touch on the right half of the screen. Otherwise it calls Execute when
 * an enemy's collider is within range. Damage, cooldown and range scale with level through
 * GameBalanceConfig, with fallbacks when it is absent, and static helpers compute and run
 * knockback for subclasses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using ETouch = UnityEngine.InputSystem.EnhancedTouch.Touch;

/// <summary>
/// Base class for all player attacks. Handles firing on cooldown (auto-fire when an enemy is in range,
/// directional fire from the primary slot on player input), level scaling, targeting and knockback.
/// </summary>
public abstract class BaseAttack : MonoBehaviour
{
    [Header("Attack Identity")]
    public string attackName = "Attack";
    public string description = "";
    public Color attackColor = Color.white;

    [Header("Attack Stats")]
    public float baseDamage = 10f;
    public float cooldown = 2f;
    public float range = 4f;
    public int level = 1;
    public int knockbackWeight = 1;

    /// <summary>
    /// Starting at -999 makes CanFire true at once; Initialize resets it so a re-equipped attack is
    /// ready immediately.
    /// </summary>
    protected float lastFireTime = -999f;
    /// <summary>
    /// Stays -1 until Initialize and again after Unequip; only slot 0 responds to attack input, so
    /// other slots only ever auto-fire.
    /// </summary>
    protected int slotIndex = -1;
    protected Transform playerTransform;
    protected bool isEquipped;

    public Action<BaseAttack> OnAttackFired;
    public Action<BaseAttack, int> OnLevelUp;

    /// <summary>
    /// Shared by every attack: while OmniCharging is set Update fires nothing, and while
    /// OmniForceFire is set GetRange multiplies by OmniRangeScale.
    /// </summary>
    public static bool OmniCharging = false;
    public static bool OmniForceFire = false;
    public static float OmniRangeScale = 1f;

    /// <summary>
    /// Created on first use by OmniPhantomTarget and reused on later calls.
    /// </summary>
    private Transform _omniPhantom;

    protected abstract void Execute();

    protected virtual void OnEnable()
    {
        // Paired with the Disable in OnDisable so enhanced touch is on while this component is
        // enabled; Update reads ETouch.activeTouches.
        EnhancedTouchSupport.Enable();
    }

    protected virtual void OnDisable()
    {
        EnhancedTouchSupport.Disable();
    }

    public virtual void Initialize(Transform player, int slot)
    {
        playerTransform = player;
        slotIndex = slot;
        isEquipped = true;
        lastFireTime = -999f;
    }

    public virtual void Unequip()
    {
        isEquipped = false;
        slotIndex = -1;
    }

    protected virtual void Update()
    {
        if (!isEquipped || playerTransform == null) return;
        if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;
        if (TutorialRunController.AttackLocked) return;
        if (OmniCharging) return;
        // CanFire is checked before input is read, so a press during cooldown is dropped rather
        // than queued.
        if (!CanFire()) return;

        bool attackPressed = false;
        GameInputManager input = GameInputManager.Instance;
        if (input != null)
        {
            attackPressed = input.AttackPressed;
        }

        if (!attackPressed)
        {
            var touches = ETouch.activeTouches;
            for (int i = 0; i < touches.Count; i++)
            {
                ETouch touch = touches[i];
                // Only a touch that began this frame counts, and only past mid-screen: on a
                // 1080-pixel-wide screen x must exceed 540. Touches over UI elements are ignored.
                if (touch.phase == UnityEngine.InputSystem.TouchPhase.Began && touch.screenPosition.x > Screen.width * 0.5f)
                {
                    if (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject(touch.touchId))
                    {
                        attackPressed = true;
                        break;
                    }
                }
            }
        }

        // The return keeps the auto-fire check below from firing a second time in the same frame.
        if (attackPressed && slotIndex == 0)
        {
            Vector3 aim = GetAimDirection();
            // Snapshots of the global hit and block counters; PlayCastSFX compares them after the
            // cast to see what the cast did.
            int landedBefore = BaseEnemyAI.DamageLandedCounter;
            int blockedBefore = BaseEnemyAI.DamageBlockedCounter;
            ExecuteDirectional(aim);
            lastFireTime = Time.time;
            OnAttackFired?.Invoke(this);
            PlayCastSFX(landedBefore, blockedBefore);
            return;
        }

        // Reached by every slot other than 0, and by slot 0 when nothing was pressed.
        if (IsEnemyInRange())
        {
            int landedBefore = BaseEnemyAI.DamageLandedCounter;
            int blockedBefore = BaseEnemyAI.DamageBlockedCounter;
            Execute();
            lastFireTime = Time.time;
            OnAttackFired?.Invoke(this);
            PlayCastSFX(landedBefore, blockedBefore);
        }
    }

    private void PlayCastSFX(int landedBefore, int blockedBefore)
    {
        if (PlaysOwnCastSFX) return;

        // A cast that neither landed nor was blocked still plays its sound; only the
        // blocked-without-landing case returns early.
        bool landed = BaseEnemyAI.DamageLandedCounter > landedBefore;
        bool blocked = BaseEnemyAI.DamageBlockedCounter > blockedBefore;
        // A cast that was only blocked stays silent.
        if (!landed & blocked) return;

        SFXManager.Instance?.Play(GetAttackSFX(), GetAttackSFXVolume());
    }

    protected virtual float GetAttackSFXVolume()
    {
        return 0.5f;
    }

    /// <summary>
    /// Works on the XZ plane and ignores height. It compares squared distances, so no square root
    /// is needed. Range 4 and collider radius 0.5 accept an enemy whose centre is within 4.5.
    /// </summary>
    protected virtual bool IsEnemyInRange()
    {
        float attackRange = GetRange();
        Vector3 playerPos = playerTransform.position;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI enemy = enemies[i];
            if (enemy == null || !enemy.IsAlive()) continue;

            Vector3 enemyPos = enemy.transform.position;
            float dx = playerPos.x - enemyPos.x;
            float dz = playerPos.z - enemyPos.z;
            float reach = attackRange + enemy.GetXZColliderRadius();
            if (dx * dx + dz * dz <= reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    public virtual bool CanFire()
    {
        if (PlayerController3D.Instance != null && PlayerController3D.Instance.IsShocked) return false;
        // Being shocked blocks firing even when the cooldown has elapsed.
        return Time.time >= lastFireTime + GetCooldown();
    }

    /// <summary>
    /// 0 right after firing and 1 when ready: with a 2 s cooldown and 0.5 s elapsed it returns
    /// 0.25. Before the first shot it returns 1.
    /// </summary>
    public float GetCooldownProgress()
    {
        float elapsed = Time.time - lastFireTime;
        float cd = GetCooldown();
        return Mathf.Clamp01(elapsed / cd);
    }

    /// <summary>
    /// Skips the pause, lock, charging and CanFire checks and plays no cast sound, but still
    /// restarts the cooldown and raises OnAttackFired.
    /// </summary>
    public void FireOmni()
    {
        if (!isEquipped || playerTransform == null) return;

        ExecuteDirectional(GetAimDirection());
        lastFireTime = Time.time;
        OnAttackFired?.Invoke(this);
    }

    /// <summary>
    /// Places a hidden helper at full range along dir, falling back to world forward for a
    /// near-zero dir. Parenting to the player makes it follow the player between calls.
    /// </summary>
    protected Transform OmniPhantomTarget(Vector3 dir)
    {
        if (_omniPhantom == null)
        {
            GameObject phantom = new GameObject("OmniPhantomTarget") { hideFlags = HideFlags.HideAndDontSave };
            _omniPhantom = phantom.transform;
            if (playerTransform != null)
            {
                _omniPhantom.SetParent(playerTransform);
            }
        }

        Vector3 direction = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
        Vector3 origin = playerTransform != null ? playerTransform.position : Vector3.zero;
        _omniPhantom.position = origin + direction * GetRange();
        return _omniPhantom;
    }

    protected virtual SFXType GetAttackSFX()
    {
        return SFXType.LightHit;
    }

    protected virtual bool PlaysOwnCastSFX => false;

    protected virtual void ExecuteDirectional(Vector3 direction)
    {
        Execute();
    }

    /// <summary>
    /// The order is current move input, then the player's facing flattened onto the ground, then
    /// world forward.
    /// </summary>
    protected Vector3 GetAimDirection()
    {
        if (PlayerController3D.Instance != null)
        {
            Vector3 move = PlayerController3D.Instance.GetMoveDirection();
            if (move.sqrMagnitude > 0.01f)
            {
                return move.normalized;
            }
        }

        if (playerTransform != null)
        {
            Vector3 forward = playerTransform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude > 0.01f)
            {
                return forward.normalized;
            }
        }

        return Vector3.forward;
    }

    protected virtual bool IsPhysicalWeapon => false;

    /// <summary>
    /// Non-physical attacks always get the mana multiplier when PlayerStats exists. Physical ones
    /// get it only from the unlock level, which is 5 without a config.
    /// </summary>
    protected float ApplyManaMultIfEligible(float dmg)
    {
        if (PlayerStats.Instance == null) return dmg;

        if (IsPhysicalWeapon)
        {
            GameBalanceConfig balance = GameBalanceConfig.Instance;
            int unlockLevel = balance != null ? balance.physicalWeaponManaMultUnlockLevel : 5;
            if (level < unlockLevel) return dmg;
        }

        return dmg * PlayerStats.Instance.GetManaDamageMult();
    }

    public virtual float GetDamage()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // Example: base 10, level 3, 0.1 per level gives 10 * 1.2 = 12, then STR is added flat
        // before the mana multiplier.
        float dmg = baseDamage * (1f + (level - 1) * (balance != null ? balance.attackDamagePerLevel : 0f));
        if (PlayerStats.Instance != null)
        {
            dmg += PlayerStats.Instance.TotalSTR;
        }
        return ApplyManaMultIfEligible(dmg);
    }

    public virtual float GetCooldown()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // The 0.2 floor applies before attack speed. Example: cooldown 2, level 3 and 0.1 per
        // level give 2 * 0.8 = 1.6; an attack speed mult of 1.25 gives 1.28, which is then clamped
        // up to minAttackCooldown.
        float cd = Mathf.Max(0.2f, cooldown * (1f - (level - 1) * (balance != null ? balance.attackCooldownReductionPerLevel : 0f)));
        if (PlayerStats.Instance != null)
        {
            cd /= PlayerStats.Instance.GetAttackSpeedMult();
        }
        return balance != null ? Mathf.Max(balance.minAttackCooldown, cd) : cd;
    }

    public virtual float GetRange()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // Example: range 4, level 3 and 0.1 per level give 4 * 1.2 = 4.8. Without a config, range
        // does not grow with level.
        float r = range * (1f + (level - 1) * (balance != null ? balance.attackRangePerLevel : 0f));
        if (OmniForceFire)
        {
            r *= OmniRangeScale;
        }
        return r;
    }

    /// <summary>
    /// Falls back to this component's own position when no player is set.
    /// </summary>
    protected Vector3 OutwardSpawnPoint(float height)
    {
        Vector3 origin = playerTransform != null ? playerTransform.position : transform.position;
        return origin + Vector3.up * height;
    }

    /// <summary>
    /// Falls back to 10 when no balance config exists.
    /// </summary>
    public static int MAX_LEVEL
    {
        get
        {
            if (GameBalanceConfig.Instance == null) return 10;
            return GameBalanceConfig.Instance.maxAttackLevel;
        }
    }

    public virtual void LevelUpAttack()
    {
        // At the cap this does nothing, so OnLevelUp is not raised.
        if (level >= MAX_LEVEL) return;
        level++;
        OnLevelUp?.Invoke(this, level);
    }

    public bool IsMaxLevel()
    {
        return level >= MAX_LEVEL;
    }

    public virtual string GetStatsText()
    {
        // Damage is rounded to whole numbers and cooldown to one decimal, e.g. "Lv3 | 12 DMG |
        // 1.3s CD".
        return string.Format("Lv{0} | {1:F0} DMG | {2:F1}s CD", level, GetDamage(), GetCooldown());
    }

    public static float GetKnockbackMultiplier()
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // Without a config, STR and perk stacks have no knockback effect.
        if (balance == null) return 1f;

        float strBonus = 0f;
        float perkBonus = 0f;
        if (PlayerStats.Instance != null)
        {
            strBonus = PlayerStats.Instance.TotalSTR * balance.knockbackSTRScale;
        }
        if (PerkManager.Instance != null)
        {
            perkBonus = PerkManager.Instance.GetStacks(PerkType.GravityStone) * balance.knockbackPerkPerStack;
        }
        // Example: STR 10 at scale 0.02 adds 0.2, and 2 GravityStone stacks at 0.1 add 0.2, for a
        // multiplier of 1.4.
        return 1f + strBonus + perkBonus;
    }

    public static float CalculateKnockbackSpeed(int weight)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float baseSpeed = balance != null ? balance.baseKnockbackSpeed : 9.5f;
        // Example: weight 1, base 9.5 and multiplier 1.4 give 13.3.
        return weight * baseSpeed * GetKnockbackMultiplier();
    }

    public static IEnumerator KnockbackCoroutine(BaseEnemyAI enemy, Vector3 dir, float speed)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float duration = balance != null ? balance.knockbackDuration : 0.3f;
        return KnockbackCoroutine(enemy, dir, speed, duration);
    }

    public static IEnumerator KnockbackCoroutine(BaseEnemyAI enemy, Vector3 dir, float speed, float duration)
    {
        // Immovable enemies are not pushed at all.
        if (enemy == null || enemy.IsImmovable) yield break;

        // The 0.01 floor keeps the falloff division from dividing by zero.
        float dur = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        // The push goes on while the enemy is alive or in its fatality window. It stops early if
        // the enemy is destroyed or TryPush refuses a step.
        while (elapsed < dur && enemy != null && (enemy.IsAlive() || enemy.IsInFatalityWindow))
        {
            elapsed += Time.deltaTime;
            // The speed falls linearly from near full on the first frame to zero at the end, and
            // each step is scaled by deltaTime.
            float falloff = 1f - elapsed / dur;
            if (!enemy.TryPush(dir * speed * falloff * Time.deltaTime))
            {
                yield break;
            }
            yield return null;
        }
    }

    protected Transform FindNearest(Transform origin, float maxDist)
    {
        BaseEnemyAI nearest = FindNearestEnemy(origin, maxDist);
        return nearest != null ? nearest.transform : null;
    }

    protected BaseEnemyAI FindNearestEnemy(Transform origin, float maxDist)
    {
        // Starting at maxDist means only enemies closer than maxDist can win. Distance is measured
        // to the collider edge and is negative when overlapping.
        float bestDist = maxDist;
        BaseEnemyAI best = null;
        Vector3 originPos = origin.position;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI enemy = enemies[i];
            if (enemy == null || !enemy.IsAlive()) continue;

            Vector3 enemyPos = enemy.transform.position;
            float dx = originPos.x - enemyPos.x;
            float dz = originPos.z - enemyPos.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz) - enemy.GetXZColliderRadius();
            if (dist < bestDist)
            {
                bestDist = dist;
                best = enemy;
            }
        }
        return best;
    }

    /// <summary>
    /// Looks up the parents as well, so a hit on a child collider still finds the enemy.
    /// </summary>
    protected BaseEnemyAI GetEnemy(Collider col)
    {
        BaseEnemyAI enemy = col.GetComponent<BaseEnemyAI>();
        if (enemy == null)
        {
            enemy = col.GetComponentInParent<BaseEnemyAI>();
        }
        return enemy;
    }

    protected IDamageable GetDamageable(Collider col)
    {
        IDamageable damageable = col.GetComponent<IDamageable>();
        if (damageable == null)
        {
            damageable = col.GetComponentInParent<IDamageable>();
        }
        return damageable;
    }

    protected void ApplyKnockback(BaseEnemyAI enemy, Vector3 direction, float speed)
    {
        if (enemy == null) return;

        // An enemy without EnemyPhysics gets no knockback from this call.
        EnemyPhysics physics = enemy.GetComponent<EnemyPhysics>();
        if (physics != null)
        {
            physics.RegisterKnockback(direction, speed);
        }
    }

    /// <summary>
    /// Faces the player toward the nearest enemy within 1.5 times range, measured to its collider
    /// edge. A target closer than 0.1 leaves the facing unchanged. A near-vertical forward falls
    /// back to world forward.
    /// </summary>
    protected Vector3 RotateTowardNearest(float rangeMultiplier = 1.5f)
    {
        Vector3 dir = playerTransform.forward;
        dir.y = 0f;

        Transform target = FindNearest(playerTransform, GetRange() * rangeMultiplier);
        if (target != null)
        {
            Vector3 toTarget = target.position - playerTransform.position;
            toTarget.y = 0f;
            if (toTarget.magnitude > 0.1f)
            {
                dir = toTarget.normalized;
                playerTransform.rotation = Quaternion.LookRotation(dir);
            }
        }

        if (dir.magnitude < 0.1f)
        {
            dir = Vector3.forward;
        }
        return dir.normalized;
    }
}
