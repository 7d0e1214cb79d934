/*
 * Named attribute row in table Attribute: a number, a string value, an int range, a type and an
 * organisation number, with ParentId pointing to an owning record by Guid. Unlike the other
 * models, the constructor does not assign Id, so it stays Guid.Empty until set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CheckBox5_1_Workbench.Data
{
    [Serializable]
    [Table("Attribute")]
    public class DbAttributModel
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
        public string Name { get; set; }
        public int Nr { get; set; }
        public string Value { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int Type { get; set; }
        public int Organisation { get; set; }

        public DbAttributModel() 
        {
        }
    }
}
