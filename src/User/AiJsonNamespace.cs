namespace Galvaza.Shared.AI.Json { }
