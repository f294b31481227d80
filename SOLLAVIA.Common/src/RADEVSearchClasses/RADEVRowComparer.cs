/*
 * Orders RADEVRow objects by one column, chosen by name at construction, with an option to reverse
 * the order. Event IDs get a natural order by dash-separated numeric parts, and the other columns
 * use culture-sensitive string.Compare. An unrecognised column name makes every pair compare
 * equal.
 */
using System.Collections.Generic;
using SOLLAVIA.Common.RADEVSearchClasses;

namespace SOLLAVIA.Common.RADEVSearchClasses
{
    public class RADEVRowComparer: IComparer<RADEVRow>
    {
        bool _isInvert;
        string _method;

        public RADEVRowComparer(string method, bool isInvert)
        {
            _method = method;
            _isInvert = isInvert;
        }

        public int Compare(RADEVRow x, RADEVRow y)
        {
            int result = 0;
            switch (_method)
            {
                case "EventID":
                    // Example: 12-3 against 12-10 splits into [12,3] and [12,10]; the first parts
                    // are equal, then 3 < 10 gives -1, whereas a plain string compare would put
                    // 12-10 first. IDs with different part counts fall back to comparing the whole
                    // strings.
                    string[] xIDSplit = x.EventID.Split('-');
                    string[] yIDSplit = y.EventID.Split('-');
                    if (xIDSplit.Length != yIDSplit.Length)
                        result = string.Compare(x.EventID, y.EventID);
                    else
                    {
                        int xID, yID;
                        for (int i = 0; i < xIDSplit.Length; i++)
                        {
                            // If either part is not an integer, that pair is compared as text, and
                            // equal text moves on to the next part.
                            if (!int.TryParse(xIDSplit[i], out xID) || !int.TryParse(yIDSplit[i], out yID))
                            {
                                result = string.Compare(xIDSplit[i], yIDSplit[i]);
                                if (result != 0)
                                    break;                                
                            }
                            else if(xID != yID)
                            {
                                result = xID > yID ? 1 : -1;
                                break;
                            }
                        }
                    }
                    break;
                case "FacilitiName":
                    result=string.Compare(x.FacilitiName, y.FacilitiName);
                    break;
                case "EventDate":
                    result = string.Compare(x.EventDate, y.EventDate);
                    break;
                case "Radiotionsource":
                    result = string.Compare(x.Radiotionsource, y.Radiotionsource);
                    break;
                case "SpecificPractice":
                    result = string.Compare(x.SpecificPractice, y.SpecificPractice);
                    break;
                case "ReportStatus":
                    result = string.Compare(x.ReportStatus, y.ReportStatus);
                    break;
            }
            // Negation reverses the order; 0 stays 0.
            return _isInvert? -result: result;
        }
    }
}
