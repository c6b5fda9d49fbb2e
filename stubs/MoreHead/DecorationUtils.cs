// Stand-in for the MoreHead mod, its own assembly as the mod is its own file: where its decorations
// hang on an avatar.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreHead
{
    public static class DecorationUtils
    {
        private static readonly Dictionary<string, string> NodeNames = new Dictionary<string, string>
        {
            ["head"] = "code_head_top",
            ["neck"] = "code_head_bot_side",
            ["body"] = "ANIM BODY TOP SCALE",
            ["hip"] = "ANIM BODY BOT",
        };

        // Harmony hands the plugin's postfix this argument by its name, rootTransform.
        public static Dictionary<string, Transform> GetDecorationParentNodes(Transform rootTransform)
        {
            var nodes = rootTransform.GetComponentsInChildren<Transform>(true);
            var result = new Dictionary<string, Transform>();
            foreach (var pair in NodeNames)
            {
                var node = nodes.FirstOrDefault(t => t.name == pair.Value);
                if (node != null) result[pair.Key] = node;
            }
            return result;
        }
    }
}
