/*
 * Shares one camel-case JSON configuration that leaves out null properties and limits nesting to
 * 48 levels; Serialize uses it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zenvitor.PosFarmacia.Adv;
public static class AdvJson{public static JsonSerializerOptions Options{get;}=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull,MaxDepth=48};
public static string Serialize<T>(T value)=>JsonSerializer.Serialize(value,Options);}
