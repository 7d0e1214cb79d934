/*
 * Holds the device's country selection. It loads the known countries from a fixed XML file and
 * restores the current country from a saved file, pushing that country's code to DeviceControl. It
 * also supplies continents, countries, capitals and time zone names for selection. SetCountry
 * saves the chosen country, creates a marker file that IsLocationSet checks, and updates the
 * country code. Time zone reads and writes go straight to DeviceControl. Construction throws if
 * the country list file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Checkbox20_CommonTypes;

namespace Checkbox20;
internal class LocationManager
{
    private const string CountryInfoFileName = "/opt/Checkbox20/Country-Info.xml";
    private const string AfricaContinentName = "Africa";
    private const string AntarcticaContinentName = "Antarctica";
    private const string AsiaContinentName = "Asia";
    private const string AustraliaContinentName = "Australia";
    private const string EuropeContinentName = "Europe";
    private const string NorthAmericaContinentName = "North America";
    private const string SouthAmericaContinentName = "South America";

    /// <summary>
    /// The current country is stored here, separately from the read-only country list.
    /// </summary>
    public const string CurrentCountryInfoFile = "/mnt/userdata/rtdata/country.info";

    static LocationManager _instance;
    private CountryInfo currentCountryInfo;

    public static LocationManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new();
            }
            return _instance;
        }
    }

    CountryInfoList countryInfo = new();
    public LocationManager()
    {
        if (File.Exists(CountryInfoFileName))
        {
            countryInfo.Load(CountryInfoFileName);
        }
        else
        {
            throw new InvalidOperationException("Country info file not found: " + CountryInfoFileName);
        }
        if (File.Exists(CurrentCountryInfoFile))
        {
            currentCountryInfo = new CountryInfo();
            currentCountryInfo.Load(CurrentCountryInfoFile);

            DeviceControl.SetCountryCode(currentCountryInfo.CountryCode);
        }
        else
        {
            // With no saved country, the entry named "Austria" becomes current and is saved. No
            // country code is pushed and no marker file is created, so IsLocationSet stays false.
            currentCountryInfo = countryInfo.Countries.FirstOrDefault(ci => ci.CountryName == "Austria");
            currentCountryInfo.Save(CurrentCountryInfoFile);
        }
    }

    /// <summary>
    /// Only SetCountry creates this marker; the current-country file written by the constructor
    /// does not count.
    /// </summary>
    public bool IsLocationSet()
    {
        return File.Exists(CbCommon.LocationSetFile);
    }
    public CountryInfo GetCurrentCountryInfo()
    {
        return currentCountryInfo;
    }

    /// <summary>
    /// These names must equal the Continent values in the country list and also serve as substrings
    /// for time zone filtering.
    /// </summary>
    public static string[] GetAllContinents()
    {
        return new string[] { AfricaContinentName, AntarcticaContinentName, AsiaContinentName, AustraliaContinentName, EuropeContinentName, NorthAmericaContinentName, SouthAmericaContinentName };
    }

    public string[] GetAllCountriesOfContinent(string continent)
    {
        return countryInfo.Countries.Where(c => c.Continent == continent).Select(c => c.CountryName).ToArray();
    }

    /// <summary>
    /// Collects every zone name containing the continent name, then adds extra substring matches
    /// per continent: Asia, for example, also takes names containing "Indian" and "Pacific". The
    /// list is sorted with string.CompareTo, which compares using the current culture.
    /// </summary>
    public string[] GetAllTimezonesOfContinent(string continent)
    {
        string[] tzs = DeviceControl.GetTimeZoneNames();
        List<string> names = [];
        names.AddRange(tzs.Where(tz => tz.Contains(continent)));
        switch (continent)
        {
            case AfricaContinentName:
                names.AddRange(tzs.Where(tz => tz.Contains("Indian")));
                break;

            case AsiaContinentName:
                names.AddRange(tzs.Where(tz => tz.Contains("Indian")));
                names.AddRange(tzs.Where(tz => tz.Contains("Pacific")));
                break;

            case NorthAmericaContinentName:
            case SouthAmericaContinentName:
                names.AddRange(tzs.Where(tz => tz.Contains("America/")));
                names.AddRange(tzs.Where(tz => tz.Contains("Atlantic")));
                names.AddRange(tzs.Where(tz => tz.Contains("Pacific")));
                break;

            case EuropeContinentName:
                names.AddRange(tzs.Where(tz => tz.Contains("Atlantic")));
                break;

            default:
                break;
        }

        names.Sort((tz1, tz2) => tz1.CompareTo(tz2));
        return names.ToArray();
    }

    /// <summary>
    /// An unknown country name yields an empty string rather than null.
    /// </summary>
    public string GetCapitalOfCountry(string country)
    {
        var countryInfoItem = countryInfo.Countries.FirstOrDefault(c => c.CountryName == country);
        if (countryInfoItem != null)
        {
            return countryInfoItem.Capital;
        }
        return string.Empty;
    }

    /// <summary>
    /// An unknown name is ignored without error. For a known one, the file is saved before the
    /// in-memory selection, marker and country code change.
    /// </summary>
    public void SetCountry(string country)
    {
        var countryInfoItem = countryInfo.Countries.FirstOrDefault(c => c.CountryName == country);
        if (countryInfoItem != null)
        {
            countryInfoItem.Save(CurrentCountryInfoFile);
            currentCountryInfo = countryInfoItem;
            // Closing releases the handle at once; the marker stays empty because only its
            // existence matters.
            File.Create(CbCommon.LocationSetFile).Close();
            DeviceControl.SetCountryCode(countryInfoItem.CountryCode);
        }
    }

    public void SetTimezone(string timezoneStr)
    {
        DeviceControl.SetTimeZone(timezoneStr);
    }

    public string GetCurrentTimezone()
    {
        return DeviceControl.GetCurrentTimezoneId();
    }
}
