/*
 * Holds one country's continent, name, code and capital, and writes or reads that record as an XML
 * file with XmlSerializer. Save serializes the whole object, while Load deserializes a temporary
 * instance and copies its four values into this one.
 */
using System.IO;
using System.Xml.Serialization;

namespace Checkbox20;

public class CountryInfo
{
    public string Continent { get; set; }
    public string CountryName { get; set; }
    public string CountryCode { get; set; }
    public string Capital { get; set; }

    /// <summary>
    /// XmlSerializer needs a public parameterless constructor, and all four values start here as
    /// empty strings.
    /// </summary>
    public CountryInfo() :
        this(string.Empty, string.Empty, string.Empty, string.Empty)
    {
    }

    public CountryInfo(string continent, string countryName, string countryCode, string capital)
    {
        Continent = continent;
        CountryName = countryName;
        CountryCode = countryCode;
        Capital = capital;
    }

    /// <summary>
    /// File.Create replaces any existing file at this path, so the XML holds only this record
    /// afterwards.
    /// </summary>
    public void Save(string fileName)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(CountryInfo));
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
        XmlSerializer serializer = new XmlSerializer(typeof(CountryInfo));
        using (StreamReader streamReader = new StreamReader(fileName))
        {
            try
            {
                // An object can't replace itself, so the values of the deserialized copy are moved
                // across one property at a time.
                CountryInfo worker = (CountryInfo)serializer.Deserialize(streamReader);
                Continent = worker.Continent;
                CountryName = worker.CountryName;
                CountryCode = worker.CountryCode;
                Capital = worker.Capital;
            }
            finally
            {
                streamReader?.Close();
            }
        }
    }
}
