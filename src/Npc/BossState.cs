namespace JujutsuValheim.Npc
{
    /// <summary>首領對決狀態。</summary>
    public enum BossState { Idle, Prepare, Fight, Dying }
}
