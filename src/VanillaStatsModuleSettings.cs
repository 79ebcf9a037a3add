/*
 * Empty settings type that VanillaStatsModule names through SettingsType.
 */
namespace Celeste.Mod.VanillaStats;

public class VanillaStatsModuleSettings : EverestModuleSettings {
}
