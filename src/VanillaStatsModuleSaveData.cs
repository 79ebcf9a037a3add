/*
 * Empty save-data type that VanillaStatsModule names through SaveDataType.
 */
namespace Celeste.Mod.VanillaStats;

public class VanillaStatsModuleSaveData : EverestModuleSaveData {
}
