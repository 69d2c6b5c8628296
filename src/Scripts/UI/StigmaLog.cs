/*
 * Builds a localized log line about a stigma being added or removed. The struct is serializable
 * with MemoryPack and exposes its text through INetworkString.
 */
using System;
using _02.Scripts.UI;
using MemoryPack;
using R3;
using Data.Stigma;
using TMPro;
using UnityEngine;

namespace Scripts.UI
{
    [MemoryPackable]
    public partial struct StigmaLog : CyvaVan.Util.INetworkString
    {
        /// <summary>
        /// Selects the localized type label and the colour substituted into the message.
        /// </summary>
        public StigmaType Type;
        public string NameId;
        /// <summary>
        /// True selects the add template and false selects the remove template.
        /// </summary>
        public bool isApplying;

        /// <summary>
        /// Localizes the template first and then replaces placeholders. {0} becomes the localized
        /// NameId, {color} becomes the hex colour, and {type} becomes the type label.
        /// </summary>
        public string GetString()
        {
            var text = isApplying
                ? "Script_AddStigmaLog"
                : "Script_RemoveStigmaLog";

            var typeName = Type switch
            {
                StigmaType.Angel => LanguageManager.Text("Script_AngelStigma"),
                StigmaType.Devil => LanguageManager.Text("Script_DevilStigma"),
                _ => string.Empty
            };
            // Unknown types fall back to white with an empty type label.
            var underColor = Type switch
            {
                StigmaType.Angel => "#6acafe",
                StigmaType.Devil => "#ed9c90",
                _ => "#ffffff"
            };

            text = LanguageManager.Text(text).Replace("{0}", LanguageManager.Text(NameId));

            text = text.Replace("{color}", underColor);
            text = text.Replace("{type}", typeName);

            return text;
        }
    }
}
