/*
 * Named byte storage for the terminal's credential and device id, keyed by entry name.
 */
namespace Belrorel.Pos.Client.Windows.Activation;

/// <summary>
/// What the terminal keeps at rest: its credential and its device id.
/// </summary>
public interface ISecretStore
{
    byte[]? Load(string name);
    void Save(string name, byte[] data);
    void Delete(string name);
}
