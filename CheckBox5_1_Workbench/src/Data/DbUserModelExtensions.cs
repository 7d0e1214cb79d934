using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CheckBox5_1_Workbench.Data
{
    internal static class DbUserModelExtensions
    {
        /// <summary>
        /// A full copy of the person with its own copies of tally and organisation (the models
        /// are [Serializable]), so changes to the copy leave the original alone.
        /// </summary>
        public static DbUserModel DeepClone(this DbUserModel user)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, user);
                stream.Position = 0;
                return (DbUserModel)formatter.Deserialize(stream);
            }
        }
    }
}
