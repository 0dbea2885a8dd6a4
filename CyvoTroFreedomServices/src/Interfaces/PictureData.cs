/*
 * Pairs raw picture bytes with the Guid that identifies them.
 */
using System;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public class PictureData
    {
        public byte[] Bytes { get; set; }
        public Guid Id { get; set; }
    }
}
