/*
 * Describes one data role restriction as a region, district and facility, read together from a
 * single data record or set one by one. The conflict check moves down the hierarchy, comparing a
 * lower level only when every higher level has the same name.
 */
using System;
using System.Data;
using SOLLAVIA.Common;

namespace SOLLAVIA.Common.UserManagement
{
    public class DataRoleAttribute
    {
        private Region region;
        private District district;
        private Facility facility;

        public Region Region
        {
            get { return region; }
            set { region = value; }
        }

        public District District
        {
            get { return district; }
            set { district = value; }
        }

        public Facility Facility
        {
            get { return facility; }
            set { facility = value; }
        }

        /// <summary>
        /// The name properties and ToString throw if a part is still null, as it is after the
        /// parameterless constructor.
        /// </summary>
        public string RegionName
        {
            get { return region.Name; }
        }

        public string DistrictName
        {
            get { return district.Name; }
        }

        public string FacilityName
        {
            get { return facility.Name; }
        }

        /// <summary>
        /// Example: with matching region names and no region conflict, a district conflict returns
        /// true without checking facilities.
        /// </summary>
        public bool RestricitonsConflict(DataRoleAttribute attribute)
        {
            if (this.Region.RestricitonsConflict(attribute.Region))
                return true;
            else if (this.Region.Name == attribute.Region.Name && this.District.RestricitonsConflict(attribute.District))
                return true;
            else if (this.Region.Name == attribute.Region.Name && this.District.Name == attribute.District.Name && this.Facility.RestricitonsConflict(attribute.Facility))
                return true;
            else
                return false;
        }

        public DataRoleAttribute()
        {
        }

        /// <summary>
        /// All three parts are read from the same record, so it must hold the columns each of them
        /// reads.
        /// </summary>
        public DataRoleAttribute(IDataRecord record)
        {
            region = new Region(record);
            district = new District(record);
            facility = new Facility(record);
        }

		public override String ToString()
		{
			return Region.Name + " " + District.Name + " " + Facility.Name;
		}
    }
}
