/*
 * Exposes one fixed build-information string through a static read-only property.
 */
using LessokajiWeaver.MagicAttributes;

namespace ClumsyDance;

public class DanceInfo {
    [ReplaceWithCompileInfo]
    public static string CompileInfo => "builder@2026-05-26T14:12:03+08|master_36c7";
}
