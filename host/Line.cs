using System;

namespace BrasaVo.Host
{
    /// <summary>
    /// Marks a stand-in line of the host: a static method <c>void X(string[] words)</c> in <c>Lines</c>, where words[0]
    /// is the line's first word. Each part's lines live in their own file (Lines.Part.cs).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class LineAttribute : Attribute
    {
        public readonly string Word, Usage;
        public LineAttribute(string word, string usage) { Word = word; Usage = usage; }
    }

    /// <summary>
    /// Marks a static method <c>void X(ObjectDB db, ZNetScene scene)</c> in <c>Lines</c> that adds a part's game
    /// content (prefabs, items, recipes) before the game's databases wake up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ContentAttribute : Attribute { }
}
