/*
 * Maps the plate-recognition answer: each result's plate holds one read plate text, and results
 * starts as an empty list rather than null.
 */
using System.Collections.Generic;

namespace MeltaNor.Model.OpenALPR
{
    /// <summary>
    /// Answer of the plate-recognition service: plate.results[].plate.
    /// </summary>
    public class RootObject
    {
        public Plate plate { get; set; }
    }

    public class Plate
    {
        public List<Result> results { get; set; } = new List<Result>();
    }

    public class Result
    {
        public string plate { get; set; }
    }
}
