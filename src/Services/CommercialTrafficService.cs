/*
 * Picks which commercial spots play in a block and in what order, records what aired, and finds
 * blocks due at a given time. ResolveBlockSpotsAsync keeps playable spots valid today, orders them
 * first-fixed, rotating, then last-fixed, and trims to the block's length. RecordProofOfPlayAsync
 * classifies a playback and stores it for the audit reports. TriggerBlock passes a block and its
 * spots to subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using alreTia.Models;

namespace alreTia.Services
{
    public class CommercialTrafficService
    {
        // Singleton
        private static readonly Lazy<CommercialTrafficService> _instance = new Lazy<CommercialTrafficService>(() => new CommercialTrafficService());
        public static CommercialTrafficService Instance => _instance.Value;

        public event Action<CommercialBlock, List<CommercialSpot>>? OnCommercialBlockTriggered;

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers the call does
        /// nothing.
        /// </summary>
        public void TriggerBlock(CommercialBlock block, List<CommercialSpot> spots)
        {
            OnCommercialBlockTriggered?.Invoke(block, spots);
        }

        private readonly DatabaseService _db = DatabaseService.Instance;

        private CommercialTrafficService() { }

        public async Task<List<CommercialSpot>> ResolveBlockSpotsAsync(long blockId)
        {
            // A missing or inactive block gives an empty list rather than null.
            var block = await _db.GetCommercialBlockByIdAsync(blockId);
            if (block == null || !block.IsActive)
                return new List<CommercialSpot>();

            return await ResolveBlockSpotsAsync(block);
        }

        public async Task<List<CommercialSpot>> ResolveBlockSpotsAsync(CommercialBlock block)
        {
            if (block == null || !block.IsActive)
                return new List<CommercialSpot>();

            var assignments = await _db.GetBlockAssignmentsAsync(block.Id);
            if (assignments.Count == 0)
                return new List<CommercialSpot>();

            // Contract dates are compared in UTC, but the weekday comes from local time.
            DateTime nowUtc = DateTime.UtcNow;
            DayOfWeek todayDow = DateTime.Now.DayOfWeek;

            // Filtrar los spots válidos de hoy y que existan físicamente en disco
            var validAssignments = new List<CommercialBlockAssignment>();
            foreach (var a in assignments)
            {
                var spot = a.Spot;
                if (spot == null) continue;
                if (!spot.IsActive) continue;
                if (nowUtc < spot.StartDateUtc) continue;
                if (nowUtc > spot.EndDateUtc) continue;

                // A spot whose DaysMask lacks today's bit is skipped.
                int todayBit = CommercialSpot.GetDayBit(todayDow);
                if ((spot.DaysMask & todayBit) == 0) continue;

                // Verificar existencia física local (a menos que sea un spot dinámico/virtual de sistema)
                if (spot.FilePath == "[TIME_ANNOUNCEMENT]" || spot.FilePath == "[JINGLE_SWEEPER]" || a.ItemType == "TimeAnnouncement" || a.ItemType == "Jingle" || 
                    (!string.IsNullOrWhiteSpace(spot.FilePath) && File.Exists(spot.FilePath)))
                {
                    // Time-announcement and jingle entries skip the file check; every other spot
                    // needs a non-blank path that exists on disk, or it is left out.
                    validAssignments.Add(a);
                }
            }

            if (validAssignments.Count == 0)
                return new List<CommercialSpot>();

            // Cronómetro: 1. Primer fijo
            List<CommercialSpot> firstFixed = validAssignments
                .Where(a => a.FixedPosition == FixedPositionType.First)
                .OrderBy(a => a.OrderIndex)
                .Select(a => a.Spot!)
                .ToList();

            // 2. Último fijo
            List<CommercialSpot> lastFixed = validAssignments
                .Where(a => a.FixedPosition == FixedPositionType.Last)
                .OrderBy(a => a.OrderIndex)
                .Select(a => a.Spot!)
                .ToList();

            // 3. Rotativos ordenados por PRIORIDAD y luego por slot
            List<CommercialSpot> rotativeSpots = validAssignments
                .Where(a => a.FixedPosition == FixedPositionType.Rotative)
                .OrderByDescending(a => a.Spot!.Priority)
                .ThenBy(a => a.OrderIndex)
                .Select(a => a.Spot!)
                .ToList();

            // REGLA 1: Los spots de primera posición fija abren la tanda
            List<CommercialSpot> resolvedQueue = new List<CommercialSpot>();
            // Only First, Last and Rotative assignments are placed; fixed ones follow OrderIndex,
            // rotative ones descending spot priority with OrderIndex breaking ties.
            resolvedQueue.AddRange(firstFixed);

            // REGLA 2 y 3: Pasar el resto de spots rotativos a la tanda, intercalando Rubro y excluyendo caídas
            var remainingSpots = new List<CommercialSpot>(rotativeSpots);

            // Each pass takes the earliest remaining spot whose trimmed category differs, ignoring
            // case, from the last queued spot, which may be first-fixed; with an empty last
            // category or none different, the head is taken. After a first-fixed Bank spot, queue
            // Bank A, Bank B, Auto C becomes C, A, B.
            while (remainingSpots.Count > 0)
            {
                string lastRubro = resolvedQueue.Count > 0
                    ? (resolvedQueue[resolvedQueue.Count - 1].CategoryRubro ?? string.Empty).Trim()
                    : string.Empty;

                CommercialSpot? selectedSpot = null;

                // Si hay un rubro anterior, buscar el próximo spot en cola con un rubro diferente
                if (!string.IsNullOrEmpty(lastRubro))
                {
                    selectedSpot = remainingSpots.FirstOrDefault(s =>
                        !string.Equals((s.CategoryRubro ?? string.Empty).Trim(), lastRubro, StringComparison.OrdinalIgnoreCase));
                }

                // Si todos en cola tienen el mismo rubro, tomar el de máxima prioridad de todas formas (evitamos silencios/caídas)
                if (selectedSpot == null)
                {
                    selectedSpot = remainingSpots[0];
                }

                resolvedQueue.Add(selectedSpot);
                remainingSpots.Remove(selectedSpot);
            }

            // Finalmente, concatenar el último obligatorio
            resolvedQueue.AddRange(lastFixed);

            // REGLA 4: Recortar el final de la tanda para evitar exceder el tiempo máximo del bloque (MaxDurationSeconds)
            if (block.MaxDurationSeconds > 0)
            {
                // A MaxDurationSeconds of zero or less skips trimming.
                double maxMs = block.MaxDurationSeconds * 1000.0;
                double accumulatedMs = 0;
                var trimmed = new List<CommercialSpot>();

                foreach (var sp in resolvedQueue)
                {
                    double dur = sp.DurationMs > 0 ? sp.DurationMs : 30000;
                    // A spot with no duration counts as 30000 ms. The loop stops at the first
                    // overflowing spot, cutting later ones including last-fixed ones, but keeps
                    // the first spot even if too long; with a 60 s limit, 25, 25 and 20 s give two
                    // spots.
                    if (accumulatedMs + dur > maxMs && trimmed.Count > 0)
                    {
                        // No alcanza, cortamos la tanda aquí.
                        break;
                    }
                    trimmed.Add(sp);
                    accumulatedMs += dur;
                }
                return trimmed;
            }

            return resolvedQueue;
        }

        /// <summary>
        /// A null spot returns 0 without storing anything.
        /// </summary>
        public async Task<long> RecordProofOfPlayAsync(CommercialSpot spot, double playedMs, string blockName = "Tanda", string operatorUser = "AutoPlayout")
        {
            if (spot == null) return 0;

            // Without a known duration the played time counts as expected, so the ratio is 1 and
            // the play completes, even when both are zero.
            double expectedMs = spot.DurationMs > 0 ? spot.DurationMs : playedMs;
            double ratio = expectedMs > 0 ? (playedMs / expectedMs) : 1.0;

            string status;
            // With 30000 ms expected, 28000 ms gives 0.933 and completes, 20000 ms is over 2 s and
            // interrupted, 1500 ms is skipped.
            if (ratio >= 0.93) status = "Completed";
            else if (playedMs > 2000) status = "Interrupted";
            else status = "Skipped";

            var pop = new CommercialProofOfPlay
            {
                SpotId = spot.Id > 0 ? spot.Id : null,
                ClientName = spot.ClientName,
                CampaignTitle = spot.CampaignTitle,
                CategoryRubro = spot.CategoryRubro,
                FilePath = spot.FilePath,
                PlayedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                PlayedTime = DateTime.Now.ToString("HH:mm:ss.fff"),
                DurationMsExpected = expectedMs,
                DurationMsPlayed = playedMs,
                Status = status,
                BlockName = blockName,
                OperatorUser = operatorUser
            };

            return await _db.InsertProofOfPlayAsync(pop);
        }

        public async Task<List<CommercialBlock>> CheckScheduledBlocksAsync(DateTime now)
        {
            var allBlocks = await _db.GetAllCommercialBlocksAsync();
            var triggeredBlocks = new List<CommercialBlock>();

            int currentMinute = now.Minute;
            string currentHHmm = now.ToString("HH:mm:00");
            int todayBit = CommercialSpot.GetDayBit(now.DayOfWeek);

            foreach (var block in allBlocks)
            {
                if (!block.IsActive) continue;
                if ((block.DaysMask & todayBit) == 0) continue;

                bool shouldTrigger = false;

                // 1. Evaluar Offset Minuto (ej: minuto 14)
                if (block.MinuteOffset >= 0 && block.MinuteOffset == currentMinute)
                {
                    // A non-negative offset fires at that minute every hour, so 14 matches 10:14
                    // and 11:14; negative turns it off.
                    shouldTrigger = true;
                }
                // 2. Evaluar Hora Exacta (ej: "12:00:00" o "12:00")
                else if (!string.IsNullOrWhiteSpace(block.TriggerTime))
                {
                    // Checked whenever the offset misses; at 12:14:37 both 12:14:00 and 12:14
                    // match, and every call in that minute returns the block.
                    if (block.TriggerTime.Equals(currentHHmm, StringComparison.OrdinalIgnoreCase) ||
                        block.TriggerTime.StartsWith(now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase))
                    {
                        shouldTrigger = true;
                    }
                }

                if (shouldTrigger)
                {
                    triggeredBlocks.Add(block);
                }
            }

            return triggeredBlocks;
        }
    }
}
