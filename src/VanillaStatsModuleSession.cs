/*
 * Empty session type that VanillaStatsModule names through SessionType.
 */
namespace Celeste.Mod.VanillaStats;

public class VanillaStatsModuleSession : EverestModuleSession {
}
