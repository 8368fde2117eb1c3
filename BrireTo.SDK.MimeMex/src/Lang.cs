/*
 * Picks the application's language and returns localized text from the resource manager. The
 * static constructor loads supported languages from LanguageCfg.ini, keyed by long name. The
 * Language setter keeps a listed value and otherwise falls back to a fixed two-letter map, and the
 * getter supplies a default when unset. Get fetches text by token, optionally formatting it with
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace BrireTo.SDK.MimeMex
{
  public class Lang
  {
    public ResourceProxy Resources
    {
      get { return _resource; }
    }

    static public Dictionary<string,string> Languages { get; }

    /// <summary>
    /// A missing LanguageCfg.ini or a repeated long name makes this throw, so Lang cannot
    /// initialize.
    /// </summary>
    static Lang()
    {
      Languages = new Dictionary<string, string>();
      ParseSupportedLangs();
      s_language = string.Empty;
    }

    public Lang() 
    {
      _resource = new ResourceProxy();
    }

    ResourceProxy _resource;

    private static string s_language;
    static public string Language
    {
      get 
      {
        // An empty or two-letter value is expanded here: the initial empty string gives en-US, and
        // "de" gives de-DE.
        if (s_language == null || s_language.Length <= 2) {
            s_language = LookUp(s_language);
        }
        return s_language.Replace('_','-');
      }
      set 
      {
        s_language = ToSupportedLang(value);
      }
    }
    static public string LookUp(string lang)
    {
        switch(lang) {
        case "fr":
            lang = "fr-FR"; break;
        case "it":
            lang = "it-IT"; break;
        case "de":
            lang = "de-DE"; break;
        case "es":
            lang = "es-ES"; break;
        case "ru":
            lang = "ru-RU"; break;
        case "pt":
            lang = "pt-BR"; break;
        case "zh":
            lang = "zh-CN"; break;
        case "fi":
            lang = "fi-FI"; break;
        case "sk":
            lang = "sk-SK"; break;
        case "ko":
            lang = "ko-KR"; break;
        case "cs" :
            lang = "cs-CZ"; break;
        default:
            lang = "en-US"; break;
        }
        return lang;
    }

    static void ParseSupportedLangs()
    {
      string appRoot = System.AppDomain.CurrentDomain.BaseDirectory;
      string cfgPath = System.IO.Path.Combine(appRoot,"LanguageCfg.ini");
      using (StreamReader sr = new StreamReader(cfgPath,System.Text.Encoding.Default,true))
      {
        string line = sr.ReadLine();
        while (line != null)
        {
          line = line.Trim();
          if (!line.StartsWith("//"))
          {
            // A line "fr, fr-FR" yields the tokens fr and fr-FR, stored as fr-FR mapped to fr; a
            // line with no ", " separator gives one token and is skipped.
            string[] tokens = line.Split(new string[] { ", " },StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 1)
            {
              string shortLang = tokens[0];
              string longLang = tokens[1];
              Lang.Languages.Add(longLang, shortLang);
            }
          }
          line = sr.ReadLine();
        }
      }
    }

    static public string ToSupportedLang(string lang)
    {
        // An unlisted value is cut to its first two characters, so "de_AT" becomes de-DE; a value
        // shorter than two characters throws in Substring.
        if (!Lang.Languages.Keys.Contains(lang))
        {
            lang = LookUp(lang.Substring(0,2));
        }
        return lang;
    }

    static public string Get( string token )
    {
      string result = String.Empty;
      // Literal backslash-n pairs in the resource text become real line breaks.
      result = 
        BrireTo.SDK.MimeMex.Properties.Resources.ResourceManager.GetString(token).Replace("\\n",System.Environment.NewLine);
      return result;      
    }

    static public string Get( string token, params object[] args )
    {
        return string.Format(Lang.Get(token),args);
    }
  } 
}
