/*
 * A plain data record for one announcement: id, priority, target platforms, int-keyed title and
 * text, full-screen and pop-up textures, a URL, and a unit with an amount.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ParseModule.LocalData
{
    public class Announcement
    {
        public string id;
        public int priority;
        public List<string> platforms;
        public Dictionary<int, string> title;
        public Dictionary<int, string> textInfo;
        public Texture2D fullScreen;
        public Texture2D popImage;
        public string url;
        public string unit;
        public int amount;

        public Announcement()
        {
        }

        /// <summary>
        /// Lists, dictionaries and textures are stored by reference, so later changes the caller
        /// makes to them show through here.
        /// </summary>
        public Announcement(string obId, int obPriority, List<string> obPlatforms, Dictionary<int, string> obTitle, Dictionary<int, string> obTextInfo, Texture2D obFull, Texture2D obPop, string obUrl, string obUnit, int obAmount)
        {
            id = obId;
            priority = obPriority;
            platforms = obPlatforms;
            title = obTitle;
            textInfo = obTextInfo;
            fullScreen = obFull;
            popImage = obPop;
            url = obUrl;
            unit = obUnit;
            amount = obAmount;
        }
    }
}
