using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.PreInspection
{
    /// <summary>
    /// Runs first (priority 1) so later controllers can rely on a selected tech and an active
    /// component profile.
    /// </summary>
    public class TechAndProfileCheckController : IPreInspectionController
    {
        private readonly FreedomContext _freedomContext;
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        
        public string Name => "TechAndProfileCheckController";
        public decimal Priority => 1;

        public TechAndProfileCheckController(FreedomContext freedomContext, IDialogService dialogService, IDatabaseProvider databaseProvider)
        {
            _freedomContext = freedomContext;
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
        }

        public async Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection)
        {
            if (_freedomContext.CurrentTech == null)
            {
                await _dialogService.ShowOkAsync("Select Tech", "You must select a tech before performing an inspection.");
                return false;
            }
            
            //As an added safety check, even though we shouldn't get this event anymore since we are letting the WR inspection serve as an on ramp so we already have a profile,
            //there may be other use cases where we could still get here, perhaps tags from mobile assets (?maybe?).  So we should actually confirm that the component profile is NOT
            //a DeActivated
            if (component.ComponentProperties.ContainsKey("ComponentProfile"))
            {
                var profileId = component.GetGuidProperty("ComponentProfile");
                // If the profile lookup returns null, reading SysCode throws, and this controller
                // has no catch to absorb it.
                var profile = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(profileId);
                // The DeA system code marks a deactivated profile, and inspections on it are
                // refused.
                if (profile.SysCode == "DeA")
                {
                    await _dialogService.ShowOkAsync("Cannot monitor DeActivated component", "Cannot record inspections on a DeActivated component, please ReActivate in Chateau.");
                    return false;
                }
            }
            return true;
        }
    }
}
