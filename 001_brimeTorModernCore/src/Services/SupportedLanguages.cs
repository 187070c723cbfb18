/*
 * Holds a fixed table of language options and looks one up by its Locale value. Lookup is by exact
 * match, ignoring case, and the first entry that matches is returned. GetRIndex builds on
 * FindByLocale to hand back an entry's RIndex, or a fallback when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using brimeTor.Modern.Core.Models;
using System.Text.Json;

namespace brimeTor.Modern.Core.Services;

public static class SupportedLanguages
{
    /// <summary>
    /// The order of this list decides which entry FirstOrDefault returns if two share a locale.
    /// "pt" and "pt-PT" are separate entries, and a locale such as "pt-BR" matches neither.
    /// </summary>
    public static IReadOnlyList<LanguageOption> All { get; } = new List<LanguageOption>
    {
        new("Italiano", "Italiano", "it", "r6", "lp-i"),
        new("Română", "Rumeno", "ro", "r34", "lp-m"),
        new("shqip", "Albanese", "sq", "r41", "lp-al"),
        new("العربية", "Arabo (standard)", "ar", "r39", "lp-a"),
        new("中文简体（普通话）", "Cinese mandarino (semplificato)", "cmn-Hans", "r23", "lp-chs"),
        new("Українська", "Ucraino", "uk", "r15", "lp-k"),
        new("বাংলা", "Bengalese", "bn", "r137", "lp-be"),
        new("हिंदी", "Hindi", "hi", "r108", "lp-hi"),
        new("اُردو", "Urdu", "ur", "r109", "lp-ud"),
        new("ਪੰਜਾਬੀ", "Punjabi (Gurmukhi)", "pa", "r79", "lp-pj"),
        new("Tagalog", "Tagalog (filippino)", "tl", "r27", "lp-tg"),
        new("සිංහල", "Cingalese", "si", "r125", "lp-sn"),
        new("தமிழ்", "Tamil", "ta", "r122", "lp-tl"),
        new("English", "Inglese", "en", "r1", "lp-e"),
        new("Español", "Spagnolo", "es", "r4", "lp-s"),
        new("Wolof", "Wolof", "wo", "r1240", "lp-wo"),
        new("polski", "Polacco", "pl", "r12", "lp-p"),
        new("македонски", "Macedone", "mk", "r102", "lp-mc"),
        new("Português (Brasil)", "Portoghese (Brasile)", "pt", "r5", "lp-t"),
        new("Français", "Francese", "fr", "r30", "lp-f"),
        new("Русский", "Russo", "ru", "r2", "lp-u"),
        new("فارسی", "Persiano (farsi)", "fa", "r76", "lp-pr"),
        new("Türkçe", "Turco", "tr", "r22", "lp-tk"),
        new("Deutsch", "Tedesco", "de", "r10", "lp-x"),
        new("العربية (اللهجة المصرية)", "Arabo egiziano", "arz", "r598", "lp-aey"),
        new("Português (Portugal)", "Portoghese (Portogallo)", "pt-PT", "r296", "lp-tpo"),
        new("Hausa", "Hausa (Nigeria)", "ha", "r220", "lp-ha"),
        new("Yorùbá", "Yoruba (Nigeria)", "yo", "r36", "lp-yr"),
        new("Igbo", "Igbo (Nigeria)", "ig", "r31", "lp-ib"),
        new("Edo", "Edo/Bini (Nigeria)", "bin", "r292", "lp-ed"),
        new("Twi", "Twi (Ghana)", "tw", "r33", "lp-tw")
    };

    public static LanguageOption? FindByLocale(string locale)
    {
        // Null, empty or whitespace-only input returns null without scanning the table.
        if (string.IsNullOrWhiteSpace(locale)) return null;
        // OrdinalIgnoreCase lets "IT" match "it", but a regional form such as "it-IT" does not
        // fall back to "it".
        return All.FirstOrDefault(l => string.Equals(l.Locale, locale, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown or blank locale gives the fallback. Example: "xx" returns "r6", the same value
    /// the table gives "it". A matched entry whose RIndex is null also gets the fallback.
    /// </summary>
    public static string GetRIndex(string locale, string fallback = "r6") => FindByLocale(locale)?.RIndex ?? fallback;
}
