module.exports = () => "hello from Octopus";
