/*
 * Keeps a list of country records and saves or loads the whole list as one XML document. The
 * wrapper type is what gets serialized, so each record appears as an element nested under it.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Checkbox20;

public class CountryInfoList
{
    public List<CountryInfo> Countries { get; set; }

    public CountryInfoList()
    {
        Countries = new List<CountryInfo>();
    }

    /// <summary>
    /// Appends without checking for duplicates, so adding the same country twice gives two entries.
    /// </summary>
    public void AddCountry(string continent, string countryName, string countryCode, string capital)
    {
        Countries.Add(new CountryInfo(continent,countryName,countryCode, capital));
    }

    public void Save(string fileName)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(CountryInfoList));
        using (FileStream fileStream = File.Create(fileName))
        {
            try
            {
                serializer.Serialize(fileStream, this);
            }
            finally
            {
                fileStream?.Close();
            }
        }
    }

    public void Load(string fileName)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(CountryInfoList));
        using (StreamReader streamReader = new StreamReader(fileName))
        {
            try
            {
                CountryInfoList worker = (CountryInfoList)serializer.Deserialize(streamReader);
                // The deserialized list replaces the current one by reference, so any entries
                // added before Load are dropped.
                Countries = worker.Countries;
                
            }
            finally
            {
                streamReader?.Close();
            }
        }
    }
}
