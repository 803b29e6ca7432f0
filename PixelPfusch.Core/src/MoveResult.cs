/*
 * The outcome of one movement step: moving, arrived, failed or waiting.
 */
namespace PixelPfusch.Core;

internal enum MoveResult
{
    Moving,
    Arrived,
    Failed,
    Waiting,
}
