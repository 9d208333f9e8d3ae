namespace ZalraRia.Barter.Config;

/// <summary>Whose value counts: the local player's, or the server's synced one.</summary>
public enum SettingScope { Local, ServerAuthoritative }
