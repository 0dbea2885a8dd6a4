/*
 * Defines an asynchronous step with a name and a priority that takes a post-inspection state and
 * returns a state.
 */
using CyvoTro.Freedom.Data.Models;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public interface IPostInspectionController
    {
        string Name { get; }
        decimal Priority { get; }

        Task<PostInspectionState> HandleInspection(PostInspectionState state);
    }
}
