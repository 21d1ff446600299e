// Stand-in for the native SILK v3 codec (silkcodec): libsilkcodec.so runs this script with node,
// and silk-wasm does the coding.
//   node silkcodec.js decode IN OUT FS_API
//   node silkcodec.js encode IN OUT FS_API TENCENT
// silk-wasm always writes and reads the Tencent header byte (0x02) before "#!SILK_V3".
const fs = require('fs');
const { encode, decode } = require('silk-wasm');

async function main([mode, input, output, rate, tencent]) {
  let data = fs.readFileSync(input);
  if (mode === 'decode') {
    if (data[0] !== 0x02) data = Buffer.concat([Buffer.from([0x02]), data]);
    fs.writeFileSync(output, (await decode(data, Number(rate))).data);
  } else {
    const silk = Buffer.from((await encode(data, Number(rate))).data);
    fs.writeFileSync(output, tencent === '1' ? silk : silk.subarray(1));
  }
}

main(process.argv.slice(2)).catch(error => {
  console.error(error.message);
  process.exit(1);
});
