/*
 * Matches a chapter to a remembrance link when the chapter's number equals the link's chapter
 * number.
 */
using Microsoft.Maui.Controls;
using HusuVakti.Core.Kuran;
using HusuVakti.Core.Zikir;

namespace HusuVakti.App.Pages;

public partial class ZikirListesiSayfasi : ContentPage
{
    private sealed class KuranBagiSureEslestirici
    {
        /// <summary>
        /// Must be set before SureyeAitMi runs, since every comparison reads it.
        /// </summary>
        public KuranBagi bag;

        internal bool SureyeAitMi(Sure s)
        {
            return s.No == bag.Sure;
        }
    }
}
