/*
 * Mutable holder pairing an effect Id with a target value and product kind.
 */
using DemonCompany.Shared.Contracts;
namespace DemonCompany.Mod;
internal sealed class LocalEffect{public string Id{get;set;}=string.Empty;public ulong Target{get;set;}public ProductKind Kind{get;set;}}
