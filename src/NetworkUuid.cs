using System;
using Cysharp.Text;

/// <summary>
/// プレイヤーIDとサブIDで構成されるネットワーク識別子
/// </summary>
public readonly struct NetworkUuid
{
    // 静的フィールド
    private static uint _nextSubId;

    /// <summary>
    /// プレイヤーID
    /// </summary>
    public readonly byte PlayerId;

    /// <summary>
    /// サブID
    /// </summary>
    public readonly uint SubId;

    /// <summary>
    /// 有効かどうか
    /// </summary>
    public bool IsValid => PlayerId != byte.MaxValue || SubId != uint.MaxValue;

    /// <summary>
    /// NetworkUuidを生成する
    /// </summary>
    public static NetworkUuid Generate()
    {
        // プレイヤーIDを取得
        var playerId = PlayerManager.LocalId;
        // プレイヤーIDが設定されていない場合は例外を投げる
        if (playerId == -1)
        {
             // Thrown before the counter is read, so a failed call consumes no SubId.
             throw new InvalidOperationException("Local player id is not set");
        }
        // The counter is static, so every ID made in this process draws from one sequence starting
        // at 0. Uniqueness across peers comes from pairing it with the slot. Slots must fit in a
        // byte.
        return new NetworkUuid((byte)playerId, _nextSubId++);
    }

    /// <summary>
    /// NetworkUuidを生成する
    /// 外部から直接生成できないようにしている
    /// </summary>
    /// <param name="playerId">プレイヤーID</param>
    /// <param name="subId">サブID</param>
    internal NetworkUuid(byte playerId, uint subId)
    {
        // No checks here, so any pair is accepted. default(NetworkUuid) is (0, 0), which IsValid
        // reports as valid. Only the Empty pair (255, uint.MaxValue) is invalid.
        PlayerId = playerId;
        SubId = subId;
    }

    /// <summary>
    /// ハッシュ値を取得
    /// </summary>
    public override int GetHashCode() => (PlayerId, SubId).GetHashCode();

    /// <summary>
    /// 等価比較
    /// </summary>
    public override bool Equals(object obj) => 
        obj is NetworkUuid identity && Equals(identity);

    /// <summary>
    /// 等価比較
    /// </summary>
    public bool Equals(NetworkUuid other) => 
        PlayerId == other.PlayerId && SubId == other.SubId;

    /// <summary>
    /// 文字列化
    /// </summary>
    public override string ToString() => ZString.Format("PlayerId={0} SubId={1}", PlayerId, SubId);

    /// <summary>
    /// 等価演算子
    /// </summary>
    public static bool operator ==(NetworkUuid left, NetworkUuid right) => left.Equals(right);

    /// <summary>
    /// 非等価演算子
    /// </summary>
    public static bool operator !=(NetworkUuid left, NetworkUuid right) => !left.Equals(right);

    /// <summary>
    /// 自分で所有しているか
    /// </summary>
    public bool IsOwned => PlayerId == PlayerManager.LocalId;

    /// <summary>
    /// 空のNetworkIdを表す
    /// </summary>
    public static readonly NetworkUuid Empty = new NetworkUuid(255, uint.MaxValue);
}
