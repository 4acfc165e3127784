/*
 * Gives each crew id a color that stays fixed within a session. It prefers unused palette entries,
 * chosen by hashing the id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RaftNavigator.Desktop;
public class CrewColors {
static readonly Color[] Palette=[Color.FromArgb(108,187,255),Color.FromArgb(247,139,193),Color.FromArgb(255,167,101),Color.FromArgb(188,157,255),Color.FromArgb(167,219,114),Color.FromArgb(255,117,125),Color.FromArgb(115,214,229),Color.FromArgb(231,211,152)];
readonly Dictionary<string,Color> assigned=new();
string world="";
/// <summary>
/// A changed session clears all assignments. Ids go in ordinal order and are hashed with 32-bit
/// FNV-1a, and probing steps forward to the first unused palette color. Once all eight are taken,
/// the color comes from the count, for example n=8 gives (166,144,229).
/// </summary>
public void Sync(string session, IEnumerable<string> ids) { if(world!=session){world=session;assigned.Clear();} foreach(var id in ids.Distinct().OrderBy(id=>id,StringComparer.Ordinal)){ if(assigned.ContainsKey(id))continue; uint h=2166136261; foreach(var c in id)h=(h^c)*16777619; var color=Enumerable.Range(0,Palette.Length).Select(i=>Palette[(int)((h+(uint)i)%Palette.Length)]).FirstOrDefault(c=>!assigned.ContainsValue(c)); if(color==default) { int n=assigned.Count; color=Color.FromArgb(100+n*47%155,100+n*83%155,100+n*113%155);} assigned[id]=color; } }
public Color Get(string id)=>assigned.TryGetValue(id,out var c)?c:Color.LightGray;
}
