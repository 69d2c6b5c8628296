/*
 * Holds a weapon's rank and shows it by enabling one shader keyword on the weapon Item's renderers
 * or on bullet sprites. The _isApplied flag pairs Apply with Revert so neither repeats. ApplyRank
 * and ApplyRandomRank revert first, swap RankData, then apply. Ranks with no keyword leave all
 * rank keywords off. Each method that sets a keyword first disables the other rank keywords, so at
 * most one stays on.
 */
using Cysharp.Threading.Tasks;
using Data.Items;
using Data.Weapons;
using Mirror;
using ObservableCollections;
using R3;
using UnityEngine;
using Weapon = Data.Weapons.Weapon;

public class WeaponRankController
{
    public RankData RankData;

    private bool
        _isApplied;

    public Data.Weapons.Weapon
        WeaponData { get; }

    public NetworkWeapon
        Weapon { get; }

    /// <summary>
    /// Ranks without a keyword give an empty string here instead of null.
    /// </summary>
    public string
        RankKeyword => GetRankKeyword(RankData.Rank.CurrentValue) ?? "";

    public string GetRankKeyword(WeaponRank rank)
    {
        // Only these three ranks have a keyword; every other rank gets null, which callers treat
        // as "turn nothing on".
        return rank switch
        {
            WeaponRank.Legendary => "_GRADELEGENDARY",
            WeaponRank.Mystic => "_GRADEMYTHIC",
            WeaponRank.DarkLegend => "_GRADEDARK",
            _ => null,
        };
    }

    public WeaponRankController(Data.Weapons.Weapon weaponData, NetworkWeapon weapon)
    {
        WeaponData = weaponData;
        Weapon = weapon;

        // Starts with 0 as the third argument; ApplyRandomRank passes the weapon's netId in that
        // place instead.
        RankData = new RankData(weapon, weaponData?.Id ?? "", 0u);
    }

    public void ApplyRandomRank()
    {
        Revert();
        RankData =
            new RankData(Weapon, WeaponData?.Id ?? "", Weapon.netId);
        Apply();
    }

    public void ApplyRank(WeaponRank rank)
    {
        RankData? rankData = null;
        // A failing constructor is ignored here; rankData stays null and the check below logs and
        // returns.
        try
        {
            rankData = new RankData(WeaponData?.Id ?? "", rank);
        }
        catch
        {
            // ignored
        }

        if (rankData is not {} trueRankData)
        {
            Debug.LogError($"Failed to apply rank {rank} to weapon {WeaponData?.Id}. Rank will not  be applied.")
                ;
            return;
        }

        // Reverting first clears the old keywords and resets _isApplied; without it, Apply would
        // return early.
        Revert();
        RankData = trueRankData;
        Apply();
    }
    public void Apply()
    {
        // The flag is set before the data check, so a weapon without data counts as applied and is
        // not retried until Revert.
        if (_isApplied) return;
        _isApplied = true;

        if (Weapon._data == null)
        {
            return;
        }

        Weapon.WeaponName.Value = Weapon._data.Id;

        // Clears every rank keyword so that a previous rank's keyword cannot stay on beside the
        // new one.
        ResetRendererKeywords();

        var keyword = GetRankKeyword(RankData.Rank.CurrentValue);
        if (keyword == null) return;
        var weapon = Weapon.GetComponent<Item>();
        if (weapon == null) return;
        foreach (var renderer in weapon.Renderers)
        {
            if (renderer == null) continue;

            if (!renderer.material.IsKeywordEnabled(keyword))
            {
                // FindKeyword gives an invalid keyword when the shader does not declare it, so
                // such materials are left unchanged.
                var k = renderer.material.shader.keywordSpace.FindKeyword(keyword);
                if (k.isValid)
                {
                    renderer.material.SetKeyword(k, true);
                }
            }
        }
    }

    public void Revert()
    {
        if (!_isApplied) return;
        _isApplied = false;

        ResetRendererKeywords();

        // After Revert the rank is None, so RankKeyword reads as an empty string.
        RankData = new RankData(WeaponData?.Id ?? "", WeaponRank.None);
        if (Weapon._data != null)
        {
            Weapon.WeaponName.Value = Weapon._data.Id;
        }
    }

    /// <summary>
    /// Renderer.material gives each renderer its own material copy, so keywords change per renderer
    /// and not on the shared asset.
    /// </summary>
    private void ResetRendererKeywords()
    {
        var weapon = Weapon.GetComponent<Item>();
        if (weapon == null) return;

        foreach (var renderer in weapon.Renderers)
        {
            if (renderer == null) continue;

            // すべてのランクキーワードを無効化
            foreach (var keywordName in new[] { GetRankKeyword(WeaponRank.Legendary), GetRankKeyword(WeaponRank.Mystic), GetRankKeyword(WeaponRank.DarkLegend) })
            {
                if (!string.IsNullOrEmpty(keywordName))
                {
                    var keyword = renderer.material.shader.keywordSpace.FindKeyword(keywordName);
                    if (keyword.isValid && renderer.material.IsKeywordEnabled(keyword))
                    {
                        renderer.material.SetKeyword(keyword, false);
                    }
                }
            }
        }
    }

    // 弾丸用にランクマテリアルを適用する
    public void ApplyRankMaterialToBullet(Bullet bullet)
    {
        // Passing true also includes sprites on inactive child objects.
        var spriteRenderers = bullet.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var spriteRenderer in spriteRenderers)
        {
            if (spriteRenderer == null) continue;
            ApplyRankMaterialToRenderer(spriteRenderer);
        }
    }

    public void RefreshItemRenderers()
    {
        var weapon = Weapon.GetComponent<Item>();
        if (weapon == null) return;

        var keyword = GetRankKeyword(RankData.Rank.CurrentValue);

        foreach (var renderer in weapon.Renderers)
        {
            if (renderer == null) continue;

            // 全ランクキーワードをいったん無効化
            foreach (var kwName in new[] {
                GetRankKeyword(WeaponRank.Legendary),
                GetRankKeyword(WeaponRank.Mystic),
                GetRankKeyword(WeaponRank.DarkLegend)
            })
            {
                if (!string.IsNullOrEmpty(kwName))
                {
                    var kw = renderer.material.shader.keywordSpace.FindKeyword(kwName);
                    if (kw.isValid && renderer.material.IsKeywordEnabled(kw))
                    {
                        renderer.material.SetKeyword(kw, false);
                    }
                }
            }

            // 現在のランクに対応するキーワードを有効化
            if (keyword != null)
            {
                var kwToSet = renderer.material.shader.keywordSpace.FindKeyword(keyword);
                if (kwToSet.isValid)
                {
                    renderer.material.SetKeyword(kwToSet, true);
                }
            }
        }
    }

    public void ApplyRankMaterialToRenderer(SpriteRenderer spriteRenderer)
    {
        if (spriteRenderer == null) return;

        // すべてのランクキーワードを無効化
        foreach (var keywordName in new[] { GetRankKeyword(WeaponRank.Legendary), GetRankKeyword(WeaponRank.Mystic), GetRankKeyword(WeaponRank.DarkLegend) })
        {
            if (keywordName == null) continue;

            var keyword = spriteRenderer.material.shader.keywordSpace.FindKeyword(keywordName);
            if (keyword.isValid && spriteRenderer.material.IsKeywordEnabled(keyword))
            {
                spriteRenderer.material.SetKeyword(keyword, false);
            }
        }

        // 現在のランクキーワードを有効化
        var rankKeyword = GetRankKeyword(RankData.Rank.CurrentValue);
        if (rankKeyword == null) return;

        var keywordRef = spriteRenderer.material.shader.keywordSpace.FindKeyword(rankKeyword);
        if (!keywordRef.isValid) return;

        spriteRenderer.material.SetKeyword(keywordRef, true);
    }
}
