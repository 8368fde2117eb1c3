// ReadTableCalHistory as the first commit's MeterViewModel.9.cs has it, kept out of the build (G4.csproj): nothing calls
// it, and the types it reads (M831CModel, M831CModel_V5, Read831CCalHistory2, Read831CCheckHistory) stand nowhere.
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.M831C;

namespace BrireTo.SelmeVex.G4.ViewModels;

public partial class MeterViewModel
{
    async Task<LDError> ReadTableCalHistory(IMeterModel meter, IList<Calibration> calHistory, PreampType preampType)
    {
        var result = default(LDError);
        if (meter is M831CModel meter831C)
        {
            (result, var history) = await meter831C.Read831CCalHistory2(preampType);
            // Records are added only when the read reports no error, and they are appended to
            // whatever the caller's list already holds.
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        ResultN = history.aiN2Ok[i],
                        FailN = history.afN2Rms[i],
                        Rdg1 = history.aiAvgN2[i],
                        Rdg2 = history.aiRms[i],
                        ChangeN = history.afChangeN2[i],
                        TimeStart = history.aiEndTim[i], //Just here to report Humidty
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else if (meter is M831CModel_V5 meter831C_V5)
        {
            (result, var history) = await meter831C_V5.Read831CCheckHistory(preampType);
            if (result == default)
            {
                for (int i = 0; i < history.datRdgCnt; ++i)
                {
                    // 831C's that receive the RTC from the IOIF may have a pair of '1979-01-01 00:00' channel cal records
                    // at the start of the database (the year chosen relates to the GPS epoch rollover, see https://en.wikipedia.org/wiki/GPS_time#09-APR-2019).
                    // These records should be filtered out.
                    if (history.achEndTim[i].StartsWith("1979-01-01 00:00"))
                        continue;

                    var cal = new Calibration
                    {
                        TimeEnd = history.achEndTim[i],
                        Rdg1 = history.aTimChkNom[i], // Nominal
                        Rdg2 = history.aTimChkRdg[i], // Actual
                        ChangeN = history.aSensChkVal[i],
                        FailN = history.aSensChkLim[i],
                        ResultN = (uint) history.aTimChkResult[i]
                    };
                    calHistory.Add(cal);
                }
            }
        }
        else
            result = LDError.M831C_Model_Exp_Fail + 1;

        return result;
    }
}
