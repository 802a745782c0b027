// OpenCL.Net.dll の代替スタブ。
// OpenCLはデバイスでありこの環境には無く、同名のNuGetパッケージも提供されていないため、
// SelbeZoのコードが呼ぶメンバーだけを持つ簡易版。プラットフォームは見つからないので
// GPUMeshProcessor.IsOpenCLAvailable() は false になり、メッシュ処理はCPUで行われる。
// Windows上では本物の OpenCL.Net.dll に置き換えて使う。
using System;

namespace OpenCL.Net
{
    public enum ErrorCode
    {
        Success = 0,
        DeviceNotFound = -1,
        OutOfResources = -5,
        OutOfHostMemory = -6,
        MemObjectAllocationFailure = -4,
        InvalidValue = -30,
        InvalidPlatform = -32,
        InvalidDevice = -33,
        InvalidContext = -34,
        InvalidCommandQueue = -36,
        InvalidHostPtr = -37,
        InvalidMemObject = -38,
        InvalidProgram = -44,
        InvalidKernel = -48,
        InvalidKernelArgs = -52,
        InvalidEvent = -58,
        InvalidBufferSize = -61,
        PlatformNotFoundKhr = -1001,
    }

    public enum Bool { False = 0, True = 1 }

    public enum DeviceType : ulong { Default = 1, Cpu = 2, Gpu = 4, Accelerator = 8, All = 0xFFFFFFFF }

    public enum PlatformInfo { Profile, Version, Name, Vendor, Extensions }

    public enum DeviceInfo { Type, MaxComputeUnits, MaxMemAllocSize, GlobalMemSize, Name, Vendor, DriverVersion, Version }

    public enum ProgramInfo { BinarySizes, Binaries }

    public enum ProgramBuildInfo { Status, Options, Log }

    [Flags]
    public enum MemFlags { None = 0, ReadWrite = 1, WriteOnly = 2, ReadOnly = 4, UseHostPtr = 8, AllocHostPtr = 16, CopyHostPtr = 32 }

    [Flags]
    public enum CommandQueueProperties { None = 0, OutOfOrderExecModeEnable = 1, ProfilingEnable = 2 }

    public struct Platform { }
    public struct Device { }
    public struct Context { }
    public struct CommandQueue { }
    public struct Program { }
    public struct Kernel { }
    public struct Event { }

    public interface IMem { }

    /// <summary>情報取得の結果（デバイスが無いので常に空）</summary>
    public struct InfoBuffer
    {
        /// <summary>
        /// Always gives default(T) whatever was queried, where the real library reads the value out
        /// of the returned info buffer.
        /// </summary>
        public T CastTo<T>() where T : struct => default(T);
        public override string ToString() => "";
    }

    public static class Cl
    {
        private const ErrorCode NoDevice = ErrorCode.PlatformNotFoundKhr;

        public static Platform[] GetPlatformIDs(out ErrorCode error)
        {
            error = NoDevice;
            return new Platform[0];
        }

        public static InfoBuffer GetPlatformInfo(Platform platform, PlatformInfo info, out ErrorCode error) { error = ErrorCode.InvalidPlatform; return default; }

        public static Device[] GetDeviceIDs(Platform platform, DeviceType type, out ErrorCode error) { error = ErrorCode.DeviceNotFound; return new Device[0]; }

        public static InfoBuffer GetDeviceInfo(Device device, DeviceInfo info, out ErrorCode error) { error = ErrorCode.InvalidDevice; return default; }

        public static Context CreateContext(object properties, uint numDevices, Device[] devices, object notify, IntPtr userData, out ErrorCode error) { error = ErrorCode.InvalidDevice; return default; }

        public static CommandQueue CreateCommandQueue(Context context, Device device, CommandQueueProperties properties, out ErrorCode error) { error = ErrorCode.InvalidContext; return default; }

        public static Program CreateProgramWithSource(Context context, uint count, string[] strings, IntPtr[] lengths, out ErrorCode error) { error = ErrorCode.InvalidContext; return default; }

        public static ErrorCode BuildProgram(Program program, uint numDevices, Device[] devices, string options, object notify, IntPtr userData) => ErrorCode.InvalidProgram;

        public static InfoBuffer GetProgramInfo(Program program, ProgramInfo info, out ErrorCode error) { error = ErrorCode.InvalidProgram; return default; }

        public static InfoBuffer GetProgramBuildInfo(Program program, Device device, ProgramBuildInfo info, out ErrorCode error) { error = ErrorCode.InvalidProgram; return default; }

        public static Kernel CreateKernel(Program program, string kernelName, out ErrorCode error) { error = ErrorCode.InvalidProgram; return default; }

        public static IMem CreateBuffer(Context context, MemFlags flags, int size, out ErrorCode error) { error = ErrorCode.InvalidContext; return null; }

        public static ErrorCode SetKernelArg(Kernel kernel, uint index, IMem value) => ErrorCode.InvalidKernel;

        public static ErrorCode SetKernelArg<T>(Kernel kernel, uint index, T value) where T : struct => ErrorCode.InvalidKernel;

        public static ErrorCode EnqueueWriteBuffer<T>(CommandQueue queue, IMem buffer, Bool blocking, IntPtr offset, IntPtr length, T[] data, int numEvents, Event[] waitList, out Event e) where T : struct { e = default; return ErrorCode.InvalidCommandQueue; }

        public static ErrorCode EnqueueReadBuffer<T>(CommandQueue queue, IMem buffer, Bool blocking, IntPtr offset, IntPtr length, T[] data, int numEvents, Event[] waitList, out Event e) where T : struct { e = default; return ErrorCode.InvalidCommandQueue; }

        public static ErrorCode EnqueueNDRangeKernel(CommandQueue queue, Kernel kernel, uint workDim, IntPtr[] globalOffset, IntPtr[] globalSize, IntPtr[] localSize, uint numEvents, Event[] waitList, out Event e) { e = default; return ErrorCode.InvalidCommandQueue; }

        /// <summary>
        /// Every release call here fails with an invalid-object code, while the real library
        /// returns Success for an object it created.
        /// </summary>
        public static ErrorCode ReleaseMemObject(IMem memObject) => ErrorCode.InvalidMemObject;
        public static ErrorCode ReleaseKernel(Kernel kernel) => ErrorCode.InvalidKernel;
        public static ErrorCode ReleaseProgram(Program program) => ErrorCode.InvalidProgram;
        public static ErrorCode ReleaseCommandQueue(CommandQueue queue) => ErrorCode.InvalidCommandQueue;
        public static ErrorCode ReleaseContext(Context context) => ErrorCode.InvalidContext;
        public static ErrorCode ReleaseEvent(Event e) => ErrorCode.InvalidEvent;
    }
}
