using System;
using System.Data;

namespace SOLLAVIA.Common
{
    /// <summary>
    /// Nuclide, Activity, Date
    /// </summary>
	public class SealedSource
	{
		private const string REGNOMBER_FIELD_NAME = "Regulatory Authority Source No";
		private const string ONE_NUCLIDE_FIELD_NAME = "One Nuclide";
        private const string ISOTOPE_FIELD_NAME = "FirstOfIsotope";
        private const string HALF_LIFE_FIELD_NAME = "FirstOfHalf Life";
		private const string FACTOR_FIELD_NAME = "FirstOfFactor";
        private const string ACTIVITY_DATE_FIELD_NAME = "Activity Date";
        private const string ACTIVITY_FIELD_NAME = "Activity";
        private const string INTERVAL_FIELD_NAME = "Interval";
        private const string NAME_FIELD_NAME = "Name";



        private const string NO_NUCLIDE_MESSAGE = "Source does not have a single nuclide. May not compute";
        private const string NO_HALFLIFE_MESSAGE = "Halflife of nuclide {0} is unknown. May not compute";
       private const string NO_DATE_MESSAGE = "Unknown Sealed Source Activity or Date. May not compute";


		private string name = null;   //name of the source. Is used in activity calculations
        private double halfLife = 0;  //half-life of the nuclide presented in the source
        private double factor=0;       //any factor multiplied by half-life. Correction
        private DateTime activityDateField;  //a date when the activity of source was determined
        private double activityField;        //the activity of the source determined at [activityDateField] 
		private string nuclide;     //nuclide presented in the source
        private string activityDate;//"localized" representation of the date. [activityDate] must be converted to a string representation of the date 
        //determined by [activityDateField]
        private string activity;     //"localized" representation of the activity. [activity] must be converted to a string representation of the activity
        //determined by [activityField]
		private string calculationActivity; //activity of the source with calculation
		private string regNumber;// regulatory authority number for the source
		private DateTime calculationDate;  //a date for which we want to know the activity of the source
		public string RegNumber
		{
			get { return regNumber; }
		}

		public DateTime CalculationDate
		{
			get { return calculationDate; }
			set 
			{ 
				calculationDate = value;
				this.calculationActivity = CalculateActivity();
			}
		}

		public string CalculationActivity
		{
			get { return calculationActivity; }
		}
		
		public string Nuclide { get { return nuclide; } }
		public string ActivityDate {get {return activityDate;}}
		public string Activity { get { return activity; } } 

		private void Init(IDataReader reader, DateTime calculation)
		{
			//get information presented in current record  
			this.regNumber = (string)reader[REGNOMBER_FIELD_NAME];
			// This runs before the half-life and activity fields are read. The activity computed
			// here is 0, with factor and halfLife still 0, and is recomputed further down once the
			// data is loaded.
			this.CalculationDate = calculation;
			int count = (int)reader[ONE_NUCLIDE_FIELD_NAME]; //if "1", we may compute
			// Decay is computed only when the source has exactly one nuclide with a known isotope.
			// Otherwise only the message is set and the activity stays 0.
			if (count != 1 || reader[ISOTOPE_FIELD_NAME] is DBNull)
			{
				nuclide = NO_NUCLIDE_MESSAGE;
			}
			else
			{
				//test whether we may calculate current activity
				string isotope = (string)reader[ISOTOPE_FIELD_NAME];
				if (reader[HALF_LIFE_FIELD_NAME] is DBNull || reader[FACTOR_FIELD_NAME] is DBNull)
				{
					nuclide = String.Format(NO_HALFLIFE_MESSAGE,isotope);
				}
				else
				{
					factor = (double)reader[FACTOR_FIELD_NAME];
					halfLife = (double)reader[HALF_LIFE_FIELD_NAME];
					string units = reader[INTERVAL_FIELD_NAME] is DBNull ? "" : (string)reader[INTERVAL_FIELD_NAME];
					//we can calculate  
					nuclide = isotope + ", having a halflife of " + halfLife + " " + units + "(s)";
					//test whether we may calculate current activity  
					if (reader[ACTIVITY_DATE_FIELD_NAME] is DBNull || reader[ACTIVITY_FIELD_NAME] is DBNull)
					{
						activityDate = NO_DATE_MESSAGE;
					}
					else
					{
						activityDateField = (DateTime)reader[ACTIVITY_DATE_FIELD_NAME];
						activityField = (double)reader[ACTIVITY_FIELD_NAME];
						name = reader[NAME_FIELD_NAME] is DBNull ? "" : (string)reader[NAME_FIELD_NAME];
						//we may calculate activity. We may also calculate [activityDate]							
						activityDate = activityDateField.Date.ToString("dd.MM.yyyy");
						// "E2" gives three significant digits in scientific notation.
						activity = activityField.ToString("E2") + " " + name;
						this.calculationActivity = CalculateActivity();
					}
				}
			}
		}

		private string CalculateActivity()
		{
			double resultActivity;
			// A missing half-life or factor leaves the product 0, and the result is reported as 0
			// instead of dividing by zero.
			if(factor*halfLife == 0)
				resultActivity = 0;
			else
			{
				// Elapsed seconds run from the activity date to the calculation day. Only the date
				// part of the calculation date is used, so time of day is ignored. A calculation
				// date before the activity date gives a negative value and a larger activity.
				double seconds = (this.CalculationDate.Date - activityDateField).TotalSeconds;
				// The factor scales the half-life into seconds. For example, with halfLife*factor
				// = 1000 s and 2000 s elapsed, halflifes = 2 and the activity is A0/4.
				double halflifes = seconds / (halfLife * factor);
				resultActivity = activityField * Math.Pow(2, (-halflifes));
			}
			return resultActivity.ToString("E2") + " " + name;
		}

		/// <summary>
		/// Constructor, gets data reader and calculation
		/// </summary>
		/// <param name="reader">The reader KNOWN TO BE AT A CORRECT RECORD. 
		/// Therefore, the function does NOT call [reader.Read()].</param>
		/// <param name="calculation">Date at which activity should be computed</param>
		public SealedSource(IDataReader reader, DateTime calculation)
		{
			Init(reader, calculation);
		}

		public SealedSource()
		{
			this.calculationDate = DateTime.Now;
			this.regNumber = "";
		}
	}
}
