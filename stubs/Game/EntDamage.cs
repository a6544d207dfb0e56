// Stand-in for the game's damage description: where a hit comes from (DamageSource, and
// DamageSourceEntity when an entity caused it) and its type.
using UnityEngine;

public enum EnumDamageTypes
{
    None,
    Piercing,
    Bashing,
    Slashing,
    Crushing,
    Heat,
    Cold,
    Radiation,
    Falling,
    Suffocation
}

public enum EnumDamageSource
{
    Internal,
    External
}

public enum EnumRemoveEntityReason
{
    Killed,
    Despawned,
    Unloaded
}

public class DamageSource
{
    public EnumDamageTypes damageType;
    public BuffClass BuffClass;
    protected EnumDamageSource damageSource;

    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType)
    {
        damageSource = _damageSource;
        damageType = _damageType;
    }

    public EnumDamageSource GetSource()
    {
        return damageSource;
    }

    // The entity that caused the hit; -1 when none did.
    public virtual int getEntityId()
    {
        return -1;
    }
}

public class DamageSourceEntity : DamageSource
{
    private readonly int ownerEntityId;

    public DamageSourceEntity(EnumDamageSource _damageSource, EnumDamageTypes _damageType, int _damageSourceEntityId) : base(_damageSource, _damageType)
    {
        ownerEntityId = _damageSourceEntityId;
    }

    public override int getEntityId()
    {
        return ownerEntityId;
    }
}
