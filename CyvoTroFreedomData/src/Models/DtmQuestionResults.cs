/*
 * Score of one question session for a user on a date, with a signature image as bytes. Nothing
 * here keeps QuestionsCorrect at or below QuestionsAsked.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table DtmQuestionResults.
    /// </summary>
    public class DtmQuestionResults
    {
        public Guid Id { get; set; }
        public Guid ChateauUserId { get; set; }
        public DateTime Date { get; set; }
        public int QuestionsAsked { get; set; }
        public int QuestionsCorrect { get; set; }
        public byte[] Signature { get; set; }
    }
}
