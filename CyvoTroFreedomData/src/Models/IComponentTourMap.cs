/*
 * Links one component to one tour through a record with its own Id.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IComponentTourMap
    {
        Guid Id { get; set; }
        Guid TourId { get; set; }
        Guid ComponentId { get; set; }
    }
}
