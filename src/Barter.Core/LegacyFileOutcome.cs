namespace ZalraRia.Barter
{
    /// <summary>What <see cref="LegacyFileMigration"/> did with an old settings file.</summary>
    public enum LegacyFileOutcome { None, KeptNew, Migrated, Failed }
}
